/*
 * Byte helpers: reading a whole stream into an array, a null-guarded selector, and gzip
 * decompression that passes through any data lacking the gzip magic bytes.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace CaltaBex {
	static class Extensions {		
		internal static byte[] ToByteArray(this Stream stream) {
			// Seekable streams are rewound so the array holds the full content, not just the
			// remainder.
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
		public static TR IfNotNull<T, TR>(this T obj, Func<T, TR> selector) where T : class {
			if (obj == null)
				return default(TR);
			return selector(obj);
		}

		public static byte[] UnGzip(this byte[] data) {
			if (data == null)
				return null;
			if (HasGZipHeader(data)) {
				var uncompressedStream = new MemoryStream(data);
				var ms = new MemoryStream();
				using (var gzipStream = new GZipStream(uncompressedStream, CompressionMode.Decompress))
					gzipStream.CopyTo(ms);
				ms.Close();
				return ms.ToArray();
			}
			return data;
		}

		public static bool HasGZipHeader(byte[] data) {
			// Arrays shorter than two bytes are treated as not compressed.
			return 
				data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B;
		}
	}
}
