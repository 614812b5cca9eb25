using System;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// The user cancelled entering the decryption key.
    /// </summary>
    public class EnterEncKeyCancelException : Exception
    {
        public EnterEncKeyCancelException(string message)
            : base(message)
        {
        }
    }
}
