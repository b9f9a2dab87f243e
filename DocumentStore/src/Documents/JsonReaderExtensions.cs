/*
 * Helpers for forward-only reading with Newtonsoft's JsonReader that skip comment tokens.
 * ReadObject and ReadArray first require the opening token, then loop, handing each property name
 * or item to a callback that is expected to consume the value itself; each loop stops at the first
 * end token of its kind.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace CaltaBex.Documents
{
    static class JsonReaderExtensions
    {
        public static JsonReader ReadObject(this JsonReader reader, Action<string> propertyHandler)
        {
            reader.EnsureToken(JsonToken.StartObject);

            // If a handler does not read its value, this loop skips the value's tokens, but the
            // first EndObject ends the loop even when it closes a nested object.
            while (reader.ReadSkippingComments())
            {
                if (reader.TokenType == JsonToken.EndObject) break;

                if (reader.TokenType == JsonToken.PropertyName)
                {
                    string name = (string)reader.Value;
                    propertyHandler(name);
                }
            }

            return reader;
        }

        public static JsonReader ReadArray(this JsonReader reader, Action itemHandler)
        {
            reader.EnsureToken(JsonToken.StartArray);

            while (reader.ReadSkippingComments())
            {
                if (reader.TokenType == JsonToken.EndArray) break;

                // The handler is called with the reader positioned on the item's first token.
                itemHandler();
            }

            return reader;
        }

        /// <summary>
        /// Advances one non-comment token and throws InvalidOperationException when input ends or
        /// the token is of a different type.
        /// </summary>
        public static JsonReader EnsureToken(this JsonReader reader, JsonToken type)
        {
            if (!reader.ReadSkippingComments())
                throw new InvalidOperationException("");

            if (reader.TokenType != type)
                throw new InvalidOperationException("");

            return reader;
        }

        public static bool ReadSkippingComments(this JsonReader reader)
        {
            while (reader.Read())
            {
                if (reader.TokenType != JsonToken.Comment)
                    return true;
            }

            return false;
        }

        public static bool ReadBool(this JsonReader reader)
        {
            if (!reader.ReadSkippingComments())
                throw new InvalidOperationException("Unexpected end of data");

            // With invariant culture, a boolean token or a string such as "true" or "False"
            // converts, and other values throw.
            return Convert.ToBoolean(reader.Value, CultureInfo.InvariantCulture);
        }
    }
}
