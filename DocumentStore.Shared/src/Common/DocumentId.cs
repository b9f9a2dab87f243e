/*
 * Wraps a document id string in a value type that compares by ordinal string equality and converts
 * implicitly to and from string. The converter below writes it to JSON as that bare string and
 * reads any scalar token back as text.
 */
using System;
using Newtonsoft.Json;

namespace CaltaBex.Common {

    /// <summary>
    /// The id of a document; written to JSON as the plain string.
    /// </summary>
    [JsonConverter(typeof(DocumentIdJsonConverter))]
    public struct DocumentId : IEquatable<DocumentId> {
        /// <summary>
        /// Null is the default value, with a null string inside; it equals new DocumentId(null) but
        /// not new DocumentId(""), though IsNullOrEmpty is true for both.
        /// </summary>
        public static readonly DocumentId Null = default(DocumentId);

        private readonly string _value;

        public DocumentId(string value) {
            _value = value;
        }

        public static bool IsNullOrEmpty(DocumentId id) {
            return string.IsNullOrEmpty(id._value);
        }

        public static implicit operator string(DocumentId id) { return id._value; }

        public static implicit operator DocumentId(string value) { return new DocumentId(value); }

        public static bool operator ==(DocumentId x, DocumentId y) { return x.Equals(y); }

        public static bool operator !=(DocumentId x, DocumentId y) { return !x.Equals(y); }

        public bool Equals(DocumentId other) {
            return string.Equals(_value, other._value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) {
            return obj is DocumentId && Equals((DocumentId)obj);
        }

        public override int GetHashCode() {
            // A null id hashes to 0; other ids use the string's own hash, which agrees with the
            // ordinal Equals.
            return _value == null ? 0 : _value.GetHashCode();
        }

        public override string ToString() {
            return _value;
        }
    }

    internal sealed class DocumentIdJsonConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(DocumentId) || objectType == typeof(DocumentId?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            writer.WriteValue((string)(DocumentId)value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            // A JSON null gives DocumentId.Null for the plain struct and null for DocumentId?; any
            // other token becomes text with the invariant culture, so the number 42 reads back as
            // the id "42".
            if (reader.TokenType == JsonToken.Null)
                return objectType == typeof(DocumentId) ? DocumentId.Null : (object)null;
            return new DocumentId(Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
