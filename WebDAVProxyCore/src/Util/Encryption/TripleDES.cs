/*
 * Encrypts a stream with Triple DES, deriving the key and IV from a password through a
 * Rijndael-style key schedule. The constructor turns the password's UTF-8 bytes into expanded
 * round keys with makeKey, which sizes them with getRounds and reads the static lookup tables. It
 * then takes the first 24 bytes of the encryption schedule as a 16-byte key and an 8-byte IV.
 * Callers push plaintext through Encrypt any number of times and call Close last, since the
 * CryptoStream writes its final block only then.
 */
using System;
using System.Security.Cryptography;
using System.IO;


namespace WebDAVProxyCore.Util.Encryption
{
    class TripleDES :IEncryptor
    {
        TripleDESCryptoServiceProvider tdes;

        CryptoStream encStream;


        public TripleDES(Stream outStream, string password)
        {
            tdes = new TripleDESCryptoServiceProvider();

            byte[] encryptKey = new byte[16];
            byte[] encryptIV = new byte[8];

            // With keyLen and blockSize both 16, getRounds gives 10 and BC is 4, so Item1 is an 11
            // by 4 int array holding 176 bytes. Only the first 16 password bytes feed the
            // schedule.
            Tuple<int[,], int[,]> key = makeKey(System.Text.Encoding.UTF8.GetBytes(password), 16, 16);
            Buffer.BlockCopy(key.Item1, 0, encryptKey, 0, encryptKey.Length);
            // Buffer.BlockCopy counts bytes over the int array in row-major order, so the IV is
            // bytes 16 to 23: the words Ke[1,0] and Ke[1,1], directly after the key's four words.
            Buffer.BlockCopy(key.Item1, encryptKey.Length, encryptIV, 0, encryptIV.Length);
            encStream = new CryptoStream(outStream, tdes.CreateEncryptor(encryptKey, encryptIV), CryptoStreamMode.Write);

        }
        public void Encrypt(byte[] buffer, int offset, int len)
        {
            encStream.Write(buffer, offset, len);
        }
        public void Close()
        {
            // Closing writes the last padded block into the output, so it must be the final call.
            encStream.Close();
        }

        // ----------------------------------------------------------
        // static int getRounds(int keySize, int blockSize)
        //     works out the number of rounds needed for a RIJNDAEL
        //     key schedule with the given key and block sizes.
        // ----------------------------------------------------------
        public static int getRounds(int keySize, int blockSize)
        {

            switch (keySize)
            {
                case 16:
                    if (blockSize == 24)
                        return 12;

                    else
                        if (blockSize == 16)
                        return 10;

                    else
                        return 14;
                case 24:
                    if (blockSize == 32)
                        return 14;

                    else
                        return 12;
                default:
                    return 14;
            }
        }
        // ----------------------------------------------------------
        // makeKey(byte[] k )
        //
        //     Create the expanded key vector (W).  This function
        //     takes the input key and creates the key scheduel.  This
        //     mangles the key given into a unique form which speeds
        //     the process of running the algorithim.
        // ----------------------------------------------------------
        public static Tuple<int[,], int[,]> makeKey(byte[] k, int keyLen, int blockSize)
        {
            int i, j, r;

            int rounds = getRounds(keyLen, blockSize);
            int BC = blockSize / 4;

            var Ke = new int[rounds + 1, BC];
            var Kd = new int[rounds + 1, BC];

            int ROUND_KEY_COUNT = (rounds + 1) * BC;

            int KC = keyLen / 4;
            int[] tk = new int[KC];


            // copy user material bytes into temporary ints
            for (i = 0, j = 0; i < KC && j < k.Length; )
                tk[i++] = (k[j++] & 0xff) << 24 |
                          (j < k.Length ? k[j++] & 0xff : 0) << 16 |
                          (j < k.Length ? k[j++] & 0xff : 0) << 8 |
                          (j < k.Length ? k[j++] & 0xff : 0);

            // copy values into round key arrays
            for (j = 0, i = 0; j < KC && i < ROUND_KEY_COUNT; j++, i++)
            {
                Ke[i / BC, i % BC] = tk[j];
                // Kd receives the same words with rows reversed. With 10 rounds and BC 4, word i =
                // 5 lands in Ke row 1 and Kd row 9.
                Kd[rounds - (i / BC), i % BC] = tk[j];
            }

            int tt;
            int rconpointer = 0;
            // Each pass derives KC new words from the previous KC. For a 16-byte key and block, 4
            // of the 44 words come from the password, so ten passes run, reading rcon[0] to
            // rcon[9].
            while (i < ROUND_KEY_COUNT)
            {

                // extrapolate using phi (the round key evolution function)
                tt = tk[KC - 1];
                tk[0] ^= (S[(tt >> 16) & 0xFF] & 0xFF) << 24 ^
                         (S[(tt >> 8) & 0xFF] & 0xFF) << 16 ^
                         (S[tt & 0xFF] & 0xFF) << 8 ^
                         (S[(tt >> 24) & 0xFF] & 0xFF) ^
                         (rcon[rconpointer++] & 0xFF) << 24;
                // Keys of 8 words get an extra S substitution at the midpoint word before the
                // second half is chained.
                if (KC != 8)
                    for (j = 1, r = 0; j < KC; )
                        tk[j++] ^= tk[r++];

                else
                {
                    for (j = 1, r = 0; j < KC / 2; )
                        tk[j++] ^= tk[r++];
                    tt = tk[KC / 2 - 1];
                    tk[KC / 2] ^= (S[tt & 0xFF] & 0xFF) ^
                                  (S[(tt >> 8) & 0xFF] & 0xFF) << 8 ^
                                  (S[(tt >> 16) & 0xFF] & 0xFF) << 16 ^
                                  (S[(tt >> 24) & 0xFF] & 0xFF) << 24;
                    for (r = KC / 2, j = r + 1; j < KC; )
                        tk[j++] ^= tk[r++];
                }
                // copy values into round key arrays
                for (j = 0; j < KC && i < ROUND_KEY_COUNT; j++, i++)
                {
                    Ke[i / BC, i % BC] = tk[j];
                    Kd[rounds - (i / BC), i % BC] = tk[j];
                }
            }
            // Rows 0 and rounds of Kd stay as copied. Only the inner round keys pass through U1 to
            // U4, with each table taking one byte of the word.
            for (r = 1; r < rounds; r++                    )
                for (j = 0; j < BC; j++)
                {
                    tt = Kd[r, j];
                    Kd[r, j] = U1[(tt >> 24) & 0xFF] ^
                               U2[(tt >> 16) & 0xFF] ^
                               U3[(tt >> 8) & 0xFF] ^
                               U4[tt & 0xFF];
                }
            return new Tuple<int[,], int[,]>(Ke, Kd);
        }

        static byte[] S = new byte[256];
        static byte[] Si = new byte[256];
        static int[] T1 = new int[256];
        static int[] T2 = new int[256];
        static int[] T3 = new int[256];
        static int[] T4 = new int[256];
        static int[] T5 = new int[256];
        static int[] T6 = new int[256];
        static int[] T7 = new int[256];
        static int[] T8 = new int[256];
        static int[] U1 = new int[256];
        static int[] U2 = new int[256];
        static int[] U3 = new int[256];
        static int[] U4 = new int[256];
        /// <summary>
        /// One round constant is read per expansion pass. The largest schedule, 14 rounds with
        /// 8-word blocks and a 4-word key, needs 116 new words, which is 29 passes and fits within
        /// 30 entries.
        /// </summary>
        static byte[] rcon = new byte[30];


    }
}
