using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TALRORO.Common.Util
{
    public static class CompressionHelper
    {
        /// <summary>
        /// The text as UTF-8, gzip-compressed, in Base64.
        /// </summary>
        public static string ZipStringToBase64(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text ?? "");
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    gz.Write(raw, 0, raw.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
