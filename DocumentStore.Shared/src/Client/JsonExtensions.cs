/*
 * Null-tolerant JSON helpers: IfNotNull falls back to a default for null input, and
 * GetValueIgnoreCase reads a property case-insensitively and converts it to T.
 */
using System;
using Newtonsoft.Json.Linq;

namespace CaltaBex.Client
{
	internal static class JsonExtensions
	{
		public static TR IfNotNull<T, TR>(this T obj, Func<T, TR> selector, TR defVal) where T : class
		{
			return obj == null ? defVal : selector(obj);
		}

		public static T GetValueIgnoreCase<T>(this JObject obj, string name, T defVal = default(T))
		{
			return obj
				.GetValue(name, StringComparison.OrdinalIgnoreCase)
				.IfNotNull(val => val.ToObject<T>(), defVal);
		}
	}
}
