/*
 * Helpers that copy a stream into a byte array, call a selector only on non-null objects, and
 * gunzip data. Gzip data is recognised by its two-byte magic header; anything else passes through
 * unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CaltaBex
{
	internal static class Extensions
	{
		internal static byte[] ToByteArray(this Stream stream)
		{
			// reset
			if (stream.CanSeek)
			{
				stream.Seek(0, SeekOrigin.Begin);
			}

			var buffer = new byte[16 * 1024];
			using (var outStream = new MemoryStream())
			{
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					outStream.Write(buffer, 0, read);
				}
				return outStream.ToArray();
			}
		}

		public static TR IfNotNull<T, TR>(this T obj, Func<T, TR> selector)
			where T : class
		{
			if (obj == null)
			{
				// For a null object the selector is skipped: a reference result becomes null and
				// an int result becomes 0.
				return default(TR);
			}

			return selector(obj);
		}

		public static byte[] UnGzip(this byte[] data)
		{
			if (data == null) return null;

			if (HasGZipHeader(data))
			{
				var ms = new MemoryStream(data);
				var outStream = new MemoryStream();
				using (var gzipStream = new GZipStream(ms, CompressionMode.Decompress))
				{
					gzipStream.CopyTo(outStream);
				}
				outStream.Close();
				return outStream.ToArray();
			}

			return data;
		}

		public static bool HasGZipHeader(byte[] data)
		{
			return data.Length >= 2 && data[0] == 0x1f && data[1] == 0x8b;
		}
	}
}
