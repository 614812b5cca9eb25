using System;
using System.Security.Cryptography;
using System.Text;

namespace TALRORO.Common.Util.Encryption
{
    /// <summary>
    /// AES-256-CBC with PKCS7 padding. The key is the SHA-256 of the key text and the IV its MD5;
    /// the result is Base64.
    /// </summary>
    public static class AES
    {
        public static string EncryptString(string plain, string key)
        {
            using (Aes aes = Aes.Create())
            {
                SetKey(aes, key);
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plain ?? string.Empty);
                    return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }

        private static void SetKey(Aes aes, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? string.Empty);
            using (SHA256 sha = SHA256.Create())
            using (MD5 md5 = MD5.Create())
            {
                aes.Key = sha.ComputeHash(keyBytes);
                aes.IV = md5.ComputeHash(keyBytes);
            }
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
        }
    }
}
