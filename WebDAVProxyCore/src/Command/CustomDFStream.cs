/*
 * A write-only stream that stores each Write call as a separate byte array in a shared dictionary,
 * keyed by absolute offset: _start plus the bytes written so far. Length counts the bytes written.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace WebDAVProxyCore.Command
{ 

    internal class CustomDFStream : Stream
    {
        long _start, _end;
        long index;

        long length;
        ConcurrentDictionary<long, byte[]> _dictCache;

        public CustomDFStream(long start, long end, ConcurrentDictionary<long, byte[]> dictCache)
        {
            _start = start;
            _end = end;
            _dictCache = dictCache;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => length;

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
            return index;
        }

        public override void SetLength(long value)
        {
        }

        /// <summary>
        /// Each slice is copied because the caller may reuse its buffer. With _start at 4096,
        /// writes of 100 and 50 bytes land at keys 4096 and 4196. TryAdd leaves an existing key
        /// untouched.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] slice = new byte[count];
            Array.Copy(buffer, offset, slice, 0, count);
            _dictCache.TryAdd(_start + index, slice);
            index += count;
            length += count;
        }
    }
}
