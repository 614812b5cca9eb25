using System.IO;
using System.IO.Compression;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Gives the readable body of a response that the server may have compressed (wellanozip):
    /// gzip and zip bodies are unpacked, any other body is passed on as it is.
    /// </summary>
    public class StreamBridge
    {
        private readonly Stream source;

        public StreamBridge(Stream resStream)
        {
            source = resStream;
        }

        public Stream GetStream()
        {
            MemoryStream buffer = new MemoryStream();
            source.CopyTo(buffer);
            buffer.Position = 0;
            byte[] head = new byte[4];
            int n = buffer.Read(head, 0, head.Length);
            buffer.Position = 0;
            if (n >= 2 && head[0] == 0x1f && head[1] == 0x8b)
            {
                return new GZipStream(buffer, CompressionMode.Decompress);
            }
            if (n == 4 && head[0] == (byte)'P' && head[1] == (byte)'K' && head[2] == 3 && head[3] == 4)
            {
                ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Read);
                MemoryStream unpacked = new MemoryStream();
                if (zip.Entries.Count > 0)
                {
                    using (Stream entry = zip.Entries[0].Open())
                    {
                        entry.CopyTo(unpacked);
                    }
                }
                unpacked.Position = 0;
                return unpacked;
            }
            return buffer;
        }
    }
}
