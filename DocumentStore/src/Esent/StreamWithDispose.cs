/*
 * Wraps a stream so that closing it also runs a cleanup action, with every read, write, seek and
 * length call passed straight to the inner stream.
 */
using System;
using System.IO;

namespace CaltaBex.Esent {
    /// <summary>
    /// Passes every call to the inner stream; disposing disposes the inner stream, then runs the
    /// action once.
    /// </summary>
    internal sealed class StreamWithDispose : Stream {
        readonly Stream _inner;
        Action _onDispose;

        public StreamWithDispose(Stream inner, Action onDispose) {
            _inner = inner;
            _onDispose = onDispose;
        }

        public override bool CanRead { get { return _inner.CanRead; } }
        public override bool CanSeek { get { return _inner.CanSeek; } }
        public override bool CanWrite { get { return _inner.CanWrite; } }
        public override long Length { get { return _inner.Length; } }

        public override long Position {
            get { return _inner.Position; }
            set { _inner.Position = value; }
        }

        public override void Flush() { _inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return _inner.Seek(offset, origin); }
        public override void SetLength(long value) { _inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { _inner.Write(buffer, offset, count); }

        protected override void Dispose(bool disposing) {
            // Only an explicit Dispose does the work; from a finalizer, the inner stream and the
            // action are left alone.
            if (disposing && _onDispose != null) {
                _inner.Dispose();
                var action = _onDispose;
                // The field is cleared before the action runs, so a second Dispose, even one made
                // from inside the action, neither disposes the inner stream again nor repeats the
                // action.
                _onDispose = null;
                action();
            }
            base.Dispose(disposing);
        }
    }
}
