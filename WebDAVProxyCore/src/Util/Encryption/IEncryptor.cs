/*
 * Declares an encryptor that takes byte ranges (buffer, offset, len), plus a Close call.
 */
namespace WebDAVProxyCore.Util.Encryption
{
    public interface IEncryptor
    {
        void Encrypt(byte[] buffer, int offset, int len);
        void Close();
    }
}
