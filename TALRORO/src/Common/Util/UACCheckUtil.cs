/*
 * Builds an ID for this machine by hashing a per-machine seed with MD5 and appending the 16 hash
 * bytes, as 32 uppercase hex digits, to the caller's prefix. The seed is the first machine-id file
 * found, or else the machine name joined with the OS platform.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Identifies this machine to the server.
    /// </summary>
    public static class UACCheckUtil
    {
        /// <summary>
        /// A stable ID of this machine with the given prefix, e.g. "WIN_VSS_" + 32 hex digits.
        /// </summary>
        public static string GetMachineDeviceID(string prefix)
        {
            string seed = null;
            // The files are tried in order and the first one that exists ends the search; an error
            // while reading only moves on to the next file.
            foreach (string idFile in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(idFile))
                    {
                        seed = File.ReadAllText(idFile).Trim();
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            // A file that exists but holds only white space still ends the search, so the ID falls
            // back to this seed.
            if (string.IsNullOrEmpty(seed))
            {
                seed = Environment.MachineName + "|" + Environment.OSVersion.Platform;
            }
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(seed));
                StringBuilder sb = new StringBuilder(prefix ?? string.Empty);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
