/*
 * JSON helpers used in query parsing. FirstProperty gets the first property of an object token.
 * GetObjects reads a property that holds either an array of objects or a single object and returns
 * them as an array, or null for any other value.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Impl
{
    internal static class JsonExtensions
    {
        public static JProperty FirstProperty(this JToken token)
        {
            return (token as JObject).IfNotNull(x => x.Properties().FirstOrDefault());
        }

        public static JObject[] GetObjects(this JProperty property)
        {
            var value = property.Value as JArray;
            if (value != null)
            {
                return value.Values<JObject>().ToArray();
            }

            var obj = property.Value as JObject;
            if (obj == null)
            {
                return null;
            }

            return new[] { obj };
        }
    }
}
