/*
 * A write-only sink that accepts and discards every byte. GET wraps it in a response so a
 * background download can fill the cache without sending data anywhere. Every member except
 * CanWrite, Flush and Write throws NotSupportedException.
 */
using System;
using System.IO;

namespace WebDAVProxyCore.Command
{
    internal class EmptyStream : Stream
    {
        public override bool CanRead => throw new NotSupportedException();

        public override bool CanSeek => throw new NotSupportedException();

        /// <summary>
        /// Writers check this, so it is the one capability that must report true.
        /// </summary>
        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
        }
    }
}
