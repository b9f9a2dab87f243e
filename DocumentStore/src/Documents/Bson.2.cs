/*
 * Converts values to and from BSON bytes with Json.NET, using TypeNameHandling.Auto so type names
 * are written where a runtime type differs from the declared one and such values come back as that
 * type; an optional converter is added to each serializer.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Documents
{
    internal static class Bson
    {
        public static JsonSerializer CreateSerializer(JsonConverter streamConverter = null)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
            };
            if (streamConverter != null)
                settings.Converters.Add(streamConverter);
            return JsonSerializer.CreateDefault(settings);
        }

        public static byte[] ToBson<T>(this T value, JsonConverter streamConverter = null)
        {
            var ms = new MemoryStream();
            using (var bson = new BsonWriter(ms))
            {
                var serializer = CreateSerializer(streamConverter);
                serializer.Serialize(bson, value);
            }
            // Read after the writer is disposed so all output has been written;
            // MemoryStream.ToArray still works once the stream is closed.
            return ms.ToArray();
        }

        public static T FromBson<T>(this byte[] bson, JsonConverter streamConverter = null)
        {
            if (bson == null) return default(T);
            // A JObject is loaded directly, so the converter and type name handling do not apply
            // to it.
            if (typeof(T) == typeof(JObject)) return (T)(object)Load(bson);
            using (var ms = new MemoryStream(bson))
            using (var bb = new BsonReader(ms))
            {
                var serializer = CreateSerializer(streamConverter);
                return serializer.Deserialize<T>(bb);
            }
        }

        public static JObject Load(byte[] bson)
        {
            if (bson == null) return null;
            using (var ms = new MemoryStream(bson))
            using (var bb = new BsonReader(ms))
                return JObject.Load(bb);
        }
    }
}
