/*
 * Converts values to BSON bytes and back with Json.NET. TypeNameHandling.Auto writes type names
 * where the runtime type differs from the declared one, and an optional converter can be added for
 * stream members.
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
			var ser = JsonSerializer.CreateDefault(new JsonSerializerSettings
			{
				TypeNameHandling = TypeNameHandling.Auto
			});
			if (streamConverter != null)
				ser.Converters.Add(streamConverter);
			return ser;
		}

		public static byte[] ToBson<T>(this T value, JsonConverter streamConverter = null)
		{
			var ms = new MemoryStream();
			using (var writer = new BsonWriter(ms))
			{
				CreateSerializer(streamConverter)
					.Serialize(writer, value);
			}
			// Read after the writer is disposed so the document is complete; MemoryStream.ToArray
			// still works on a closed stream.
			return ms.ToArray();
		}

		public static T FromBson<T>(this byte[] bson, JsonConverter streamConverter = null)
		{
			if (bson == null)
				return default(T);

			// JObject is loaded directly rather than through the serializer, so the stream
			// converter is not applied.
			if (typeof(T) == typeof(JObject))
			{
				return (T)(object) Load(bson);
			}
			using (var reader = new BsonReader(new MemoryStream(bson)))
			{
				return CreateSerializer(streamConverter).Deserialize<T>(reader);
			}
		}

		public static JObject Load(byte[] bson)
		{
			if (bson == null)
				return null;
			using (var reader = new BsonReader(new MemoryStream(bson)))
			{
				return JObject.Load(reader);
			}
		}
	}
}
