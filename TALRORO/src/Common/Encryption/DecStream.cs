/*
 * A write-only stream that decrypts data pushed into it and forwards the plaintext to another
 * stream. Write first collects the header, which can be split across several calls. Once the
 * header is complete, Start checks the magic and tries passwords until one derives a key that
 * matches the stored check. After that, each content byte is XORed with keystream bytes from
 * NextKeyStream, which encrypts the counter and then advances it. The header must arrive before
 * any content, and the counter and keystream position carry over between Write calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// Decrypts an encrypted cloud file while it is written through, into the output stream.
    /// File layout: a 128-byte header, then the content encrypted with AES-256 in counter mode (so the
    /// content is exactly 128 bytes shorter than the file). Header: "WNENC001", 16-byte salt, 16-byte
    /// initial counter, 32-byte key check (HMAC-SHA256 of "WNENC-CHECK" with the key), zeros.
    /// The key is derived from the user's password with PBKDF2-SHA256 (100000 rounds, the salt).
    /// The password comes from the key provider: first asked with true; after a wrong key with false,
    /// up to MaxKeyAttempts times in all.
    /// </summary>
    public class DecStream : Stream
    {
        public const int HeaderSize = 128;
        public const int MaxKeyAttempts = 3;
        public static readonly byte[] Magic = Encoding.ASCII.GetBytes("WNENC001");
        private static readonly byte[] CheckText = Encoding.ASCII.GetBytes("WNENC-CHECK");

        private readonly Stream output;
        private readonly Func<bool, string> keyProvider;
        private readonly byte[] header = new byte[HeaderSize];
        /// <summary>
        /// Counts the header bytes collected so far, from 0 to HeaderSize. Content is decrypted
        /// only after this reaches HeaderSize.
        /// </summary>
        private int headerRead;
        private Aes aes;
        private ICryptoTransform ecb;
        private byte[] counter;
        private readonly byte[] keyStream = new byte[16];
        /// <summary>
        /// Starting at 16 marks the keystream block as used up, so the first content byte makes
        /// NextKeyStream produce a block.
        /// </summary>
        private int keyStreamUsed = 16;

        public DecStream(Stream output, Func<bool, string> keyProvider)
        {
            this.output = output;
            this.keyProvider = keyProvider;
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public static byte[] DeriveKey(string password, byte[] salt)
        {
            // A null password is treated as an empty string. The 32 returned bytes form the
            // AES-256 key.
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, 100000, HashAlgorithmName.SHA256))
            {
                return kdf.GetBytes(32);
            }
        }

        public static byte[] KeyCheck(byte[] key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(CheckText);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Handles a header split across calls. For example, with writes of 100 and 60 bytes,
            // the first fills 100 header bytes. The second takes 28 more, calls Start, and leaves
            // 32 bytes to decrypt from offset 28.
            while (count > 0 && headerRead < HeaderSize)
            {
                int n = Math.Min(count, HeaderSize - headerRead);
                Buffer.BlockCopy(buffer, offset, header, headerRead, n);
                headerRead += n;
                offset += n;
                count -= n;
                if (headerRead == HeaderSize)
                {
                    Start();
                }
            }
            if (count <= 0)
            {
                return;
            }
            // Results go into a new array, so the caller's buffer is left unchanged.
            byte[] plain = new byte[count];
            for (int i = 0; i < count; i++)
            {
                if (keyStreamUsed == 16)
                {
                    NextKeyStream();
                }
                // The keystream position persists across Write calls, so chunk sizes need not line
                // up with 16-byte blocks.
                plain[i] = (byte)(buffer[offset + i] ^ keyStream[keyStreamUsed++]);
            }
            output.Write(plain, 0, count);
        }

        private void Start()
        {
            for (int i = 0; i < Magic.Length; i++)
            {
                if (header[i] != Magic[i])
                {
                    throw new InvalidDataException("Not an encrypted file");
                }
            }
            byte[] salt = new byte[16];
            Buffer.BlockCopy(header, 8, salt, 0, 16);
            counter = new byte[16];
            Buffer.BlockCopy(header, 24, counter, 0, 16);
            byte[] check = new byte[32];
            Buffer.BlockCopy(header, 40, check, 0, 32);

            bool first = true;
            // The provider receives true only on its first call. A null or empty answer ends the
            // loop early and reaches the same exception as three wrong passwords.
            for (int attempt = 0; attempt < MaxKeyAttempts; attempt++)
            {
                string password = keyProvider(first);
                first = false;
                if (string.IsNullOrEmpty(password))
                {
                    break;
                }
                byte[] key = DeriveKey(password, salt);
                if (SameBytes(KeyCheck(key), check))
                {
                    aes = Aes.Create();
                    // ECB without padding serves only as a raw block cipher on the counter.
                    // Counter mode decrypts by encrypting, so an encryptor is created.
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key;
                    ecb = aes.CreateEncryptor();
                    return;
                }
            }
            throw new EncKeyIncorrectException("The decryption key is incorrect.");
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Every byte is compared without stopping early. The length difference is folded into
            // diff, so arrays of different lengths never match.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private void NextKeyStream()
        {
            ecb.TransformBlock(counter, 0, 16, keyStream, 0);
            // Adds one to the counter as a 128-bit big-endian number. It starts at the last byte
            // and carries left while bytes wrap to zero, so ...00 FF becomes ...01 00. An all-FF
            // counter wraps to all zeros.
            for (int i = 15; i >= 0; i--)
            {
                if (++counter[i] != 0)
                {
                    break;
                }
            }
            keyStreamUsed = 0;
        }

        public override void Flush()
        {
            output.Flush();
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

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The output stream is flushed but not disposed, so the caller keeps ownership of
                // it. ecb and aes are still null if the header never completed.
                output.Flush();
                ecb?.Dispose();
                aes?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
