/*
 * Reads a named JSON property as a string, returning null when the property is absent or its value
 * is not a plain JValue.
 */
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

namespace CaltaBex.Documents {
    internal static class JObjectExtensions {
        public static string GetString(this JObject obj, string propertyName) {
            JProperty property = obj.Property(propertyName);
            if (property == null) {
                return null;
            }
            var v = property.Value as JValue;
            return v == null ? null : v.ToType<string>();
        }
    }
}
