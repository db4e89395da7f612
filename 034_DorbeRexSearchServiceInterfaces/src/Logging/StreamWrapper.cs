using System;
using System.IO;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// A request stream that writes through to the real one and keeps a copy of what was written;
    /// on close the copy is handed to LogStream.
    /// </summary>
    public class StreamWrapper : Stream
    {
        private readonly Stream _inner;
        private readonly MemoryStream _copy = new MemoryStream();
        private bool _closed;

        public StreamWrapper(Stream inner)
        {
            _inner = inner;
        }

        public Action<MemoryStream> LogStream { get; set; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _copy.Length;
        public override long Position { get => _copy.Position; set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            _copy.Write(buffer, offset, count);
        }

        public override void Flush() => _inner.Flush();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                LogStream?.Invoke(_copy);
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
