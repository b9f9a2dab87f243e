using System;
using System.Collections.Generic;
using System.IO;

namespace CaltaBex.Server {
	/// <summary>
	/// Lets a caller look at bytes ahead of the read position without consuming them; disposing
	/// it disposes the inner stream.
	/// </summary>
	public sealed class PeekableStream : Stream {
		readonly Stream _inner;
		readonly List<byte> _peeked = new List<byte>();

		public PeekableStream(Stream inner) {
			_inner = inner;
		}

		/// <summary>The byte at offset from the read position, or -1 past the end.</summary>
		public int Peek(int offset) {
			while (_peeked.Count <= offset) {
				var value = _inner.ReadByte();
				if (value < 0)
					return -1;
				_peeked.Add((byte)value);
			}
			return _peeked[offset];
		}

		public override int Read(byte[] buffer, int offset, int count) {
			if (_peeked.Count == 0)
				return _inner.Read(buffer, offset, count);
			var n = Math.Min(count, _peeked.Count);
			_peeked.CopyTo(0, buffer, offset, n);
			_peeked.RemoveRange(0, n);
			return n;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { return _inner.Length; } }

		public override long Position {
			get { return _inner.Position - _peeked.Count; }
			set { throw new NotSupportedException(); }
		}

		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing) {
			if (disposing)
				_inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
