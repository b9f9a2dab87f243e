/*
 * Small server helpers: a null-guarded selector and action, an attribute presence check, typed
 * reads from OWIN string collections with a default, and a whole-stream copy into a byte array.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using Microsoft.Owin;

using CaltaBex.Common;


namespace CaltaBex.Server {
	static class Extensions {
		public static TR IfNotNull<T, TR>(this T obj, Func<T, TR> selector) where T : class {
			if (obj == null)
				return default(TR);
			return selector(obj);
		}

		public static void IfNotNull<T>(this T obj, Action<T> action) where T : class {
			if (obj != null)
				action(obj);
		}

		public static bool HasAttribute<T>(this ICustomAttributeProvider provider, bool inherit = true) {
			return provider.GetCustomAttributes(typeof (T), inherit).Length > 0;
		}

		public static T Get<T>(this IReadableStringCollection collection, string key, T defval) {
			var value = collection.Get(key);
			// A missing key and an empty value both yield defval; any other text is handed to
			// ToType for conversion.
			if (string.IsNullOrEmpty(value))
				return defval;
			return value.ToType<T>();
		}

		public static byte[] ToByteArray(this Stream stream) {
			// Rewinding first means a seekable source yields its whole content.
			if (stream.CanSeek)
				stream.Seek(0, SeekOrigin.Begin);
			var buffer = new byte[16384];
			using (var ms = new MemoryStream()) {
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
					ms.Write(buffer, 0, read);
				return ms.ToArray();
			}
		}
	}
}
