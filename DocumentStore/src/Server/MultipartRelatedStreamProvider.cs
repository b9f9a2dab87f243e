using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CaltaBex.Server {
	/// <summary>
	/// Keeps each part of a multipart/related body in memory: the first is the JSON document, the
	/// others its content.
	/// </summary>
	public sealed class MultipartRelatedStreamProvider : MultipartStreamProvider {
		public override Stream GetStream(HttpContent parent, HttpContentHeaders headers) {
			return new MemoryStream();
		}
	}
}
