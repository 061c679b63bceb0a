/*
 * Wraps another stream and forwards each property and method it overrides straight to it, so a
 * subclass can override only the members whose behaviour it changes and get pass-through for the
 * rest; position, length and capabilities are always those of the wrapped stream.
 */
namespace Maps.Common.Various
{
    using System.IO;

    /// <summary>
    /// A stream that hands every call on to the stream it wraps; subclasses override what they
    /// add to.
    /// </summary>
    public class StreamDecorator : Stream
    {
        private readonly Stream inner;

        public StreamDecorator(Stream stream)
        {
            inner = stream;
        }

        public override bool CanRead => inner.CanRead;

        public override bool CanSeek => inner.CanSeek;

        public override bool CanWrite => inner.CanWrite;

        public override long Length => inner.Length;

        public override long Position
        {
            get { return inner.Position; }
            set { inner.Position = value; }
        }

        public override void Flush() => inner.Flush();

        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);

        public override void SetLength(long value) => inner.SetLength(value);

        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

        /// <summary>
        /// Disposing the decorator also disposes the wrapped stream, so the decorator owns it from
        /// construction on; a caller that needs the inner stream afterwards must not dispose the
        /// wrapper.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
