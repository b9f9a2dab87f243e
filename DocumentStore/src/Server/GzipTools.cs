/*
 * Gzip compression and decompression helpers for byte arrays and streams, plus checks for the gzip
 * magic bytes on an array or a peekable stream.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CaltaBex.Server {
	static class GzipTools {
		public static MemoryStream GZipInMemory(this Stream input) {
			var ms = new MemoryStream();
			// leaveOpen is true, so disposing the gzip stream writes its trailer without closing
			// ms, which is then rewound for the caller to read.
			using (var gzipStream = new GZipStream(ms, CompressionMode.Compress, true))
				input.CopyTo(gzipStream);
			ms.Flush();
			ms.Seek(0, SeekOrigin.Begin);
			return ms;
		}

		public static byte[] GZip(this byte[] data) {
			var ms = new MemoryStream(data).GZipInMemory();
			// ToArray still works on a closed MemoryStream, so closing here only releases the
			// stream.
			ms.Close();
			return ms.ToArray();
		}

		public static void GZip(this Stream stream, Stream outputStream) {
			using (var gzipStream = new GZipStream(outputStream, CompressionMode.Compress))
				stream.CopyTo(gzipStream);
		}

		public static byte[] UnGzip(this byte[] data) {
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

		public static Stream UnGZip(this Stream stream) {
			return new GZipStream(stream, CompressionMode.Decompress);
		}

		public static bool HasGZipHeader(byte[] data) {
			return
				data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B;
		}

		public static bool HasGZipHeader(PeekableStream stream) {
			return stream.Peek(0) == 0x1F && stream.Peek(1) == 0x8B;
		}
	}
}
