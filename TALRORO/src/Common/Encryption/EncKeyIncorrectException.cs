using System;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// The decryption key does not open the file.
    /// </summary>
    public class EncKeyIncorrectException : Exception
    {
        public EncKeyIncorrectException(string message)
            : base(message)
        {
        }
    }
}
