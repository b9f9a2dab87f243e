/*
 * Helpers that read an object's first property, or read a property's value as an array of objects.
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
			var array = property.Value as JArray;
			if (array != null)
			{
				return array.Values<JObject>().ToArray();
			}

			var o = property.Value as JObject;
			// A single object becomes a one-element array; any other value gives null.
			return o == null ? null : new[] { o };
		}
	}
}
