using System;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Http
{
    public class HttpChunkBody
    {
        /// <summary>
        /// Chunk info are returned
        /// </summary>
        /// <param name="bReader"></param>
        public HttpChunkBody(BinaryReader bReader) {
            _bReader = bReader;
        }

        /// <summary>
        /// Raed the a chunk which is an array of bytes containing an integer of number of ensuing bytes separated by "\r\n", followed by the chunk,
        /// from the HttpListenerRequest 
        /// The last chunk has the integer of 0, and its chunk is null
        /// </summary>
        /// <returns>All the bytes of char, ie. UTF8, and then followed by the bytes of chunk</returns>
        public byte[] Read()
        {
            if (_ended) return null;

            string sChunkLength = _bReader.ReadLine();

            int chunkLenth = Convert.ToInt32(sChunkLength, 16);

            if (chunkLenth < 0)
            {
                throw new InvalidDataException(@"Invalid chunk length: " + sChunkLength);
            }

            if (chunkLenth == 0)
            {
                _ended = true;
            }

            byte[] chunkLengthChars = Encoding.UTF8.GetBytes(sChunkLength + "\r\n");
            // If chunkLength is calculated on _readBytes, there will be bytes left unread and remain in the buffer, which will be picked up as
            // the headers of the next request!!
            byte[] chunkBuffer = ReadBytesInPieces((long)chunkLenth + 2);
            byte[] result = new byte[chunkLengthChars.Length + chunkBuffer.Length];
            Array.Copy(chunkLengthChars, result, chunkLengthChars.Length);
            Array.Copy(chunkBuffer, 0, result, chunkLengthChars.Length, chunkBuffer.Length);

            return result;
        }

        public byte[] ReadAndDecode()
        {
            if (_ended) return null;

            string sChunkLength = _bReader.ReadLine();

            int chunkLen = Convert.ToInt32(sChunkLength, 16);

            if (chunkLen < 0)
            {
                throw new InvalidDataException(@"Invalid chunk length: " + sChunkLength);
            }

            if (chunkLen == 0)
            {
                _ended = true;
            }


            MemoryStream chunkStream = new MemoryStream();
            byte[] readBuffer = new byte[Math.Min(chunkLen, 64 * 1024)];
            int chunkRead = 0;
            Stopwatch sw = new Stopwatch();

            while (chunkRead < chunkLen)
            {
                sw.Restart();

                int nToRead = 64 * 1024;
                // to prevent read more than the body.length
                if (chunkLen - chunkRead < nToRead)
                {
                    nToRead = chunkLen - chunkRead;
                }

                int nRead = _bReader.BaseStream.Read(readBuffer, 0, nToRead);
                
                if(nRead == 0)
                {
                    throw new EndOfStreamException(@"Connection closed before chunk was fully read");
                }

                chunkStream.Write(readBuffer, 0, nRead);
                chunkRead += nRead;
                sw.Stop();
            }

            _bReader.ReadBytes(2);

            return chunkStream.ToArray();
        }

        private byte[] ReadBytesInPieces(long count)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                while (ms.Length < count)
                {
                    int nToRead = (int)Math.Min(64 * 1024, count - ms.Length);
                    byte[] piece = _bReader.ReadBytes(nToRead);
                    ms.Write(piece, 0, piece.Length);
                    if (piece.Length < nToRead) break;
                }
                return ms.ToArray();
            }
        }

        private bool _ended = false;
        private BinaryReader _bReader;
    }
}
