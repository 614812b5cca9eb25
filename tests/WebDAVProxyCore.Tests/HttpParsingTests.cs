/*
 * Exercises the proxy's HTTP request parser through TestEnv.Request, which runs ParseHttpCommand
 * and ReadHeader over a raw request plus optional body bytes. The cases cover token removal and
 * path decoding in the request line, user and token taken from the Host value, and a header line
 * cut off by the end of the stream. They also cover chunked and gzip bodies and cookie lookup. The
 * last test checks that the TripleDES stream writer gives equal bytes for equal password and text,
 * and different bytes for another password.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Http;
using Xunit;

namespace WebDAVProxyCore.Tests
{
    public class HttpParsingTests
    {
        [Fact]
        public void RequestLine_TokenSegmentIsRemovedWhateverItsCase()
        {
            // The TOKENID segment yields Token abc and is dropped from the path, and %20 is
            // decoded to a space. SrcHost keeps the client's Host value, while the Host header
            // itself is expected to be replaced by a fixed server name.
            HttpRequest req = TestEnv.Request("GET /TOKENIDabc/docs/a%20b.txt HTTP/1.1\r\nHost: 127.0.0.1:40960\r\n\r\n");

            Assert.Equal("GET", req.HttpCmd);
            Assert.Equal("/docs/a b.txt", req.RequestPath);
            Assert.Equal("abc", req.Token);
            Assert.Equal("127.0.0.1:40960", req.SrcHost);
            Assert.Equal("webdav.wellano.com", req.Headers["Host"]);
        }

        [Theory]
        [InlineData("77-x.tok.a.b.c.d", 77, "tok")]
        [InlineData("42.tok.b.c.d", 42, "tok")]
        [InlineData("127.9.254.254:40960", 5, "t5")]
        [InlineData("127.9.1.254:40960", 5, "t5")]
        [InlineData("127.3.1.254:40960", 0, "")]
        public void Host_NamesUserAndToken(string host, long userID, string token)
        {
            SecurityToken.RegisterSecureCode("127.9.254.254", new SecurityToken { Token = "t5", CustID = 5, RootPath = "\\r" });
            SecurityToken.RegisterSecureCode("127.31.254.254", new SecurityToken { Token = "t31", CustID = 31 });

            HttpRequest req = TestEnv.Request("GET / HTTP/1.1\r\nHost: " + host + "\r\n\r\n");

            Assert.Equal(userID, req.ReqUserID);
            Assert.Equal(token, req.Token);
        }

        [Fact]
        public void HeaderLine_CutByTheEndOfTheStream_KeepsItsText()
        {
            Assert.Equal("abc", TestEnv.Request("GET / HTTP/1.1\r\nHost: abc").SrcHost);
        }

        [Fact]
        public void ChunkedBody_IsDecodedAndTheNextRequestFollows()
        {
            // The chunks are 5 and 6 bytes, "hello" and " world", joined into the 11-character
            // "hello world", and the zero-size chunk ends the body. The second request is read
            // from the same BinaryReader, so it parses only if the body read stopped right after
            // the chunked terminator.
            string raw = "PROPFIND / HTTP/1.1\r\nHost: h\r\nTransfer-Encoding: chunked\r\n\r\n"
                + "5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n"
                + "GET /next HTTP/1.1\r\nHost: h\r\n\r\n";
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(raw));
            BinaryReader reader = new BinaryReader(ms);
            HttpRequest first = new HttpRequest(reader);
            first.ParseHttpCommand();
            first.ReadHeader();

            Assert.Equal("hello world", first.ReadWholeBodyContent());

            HttpRequest second = new HttpRequest(reader);
            Assert.True(second.ParseHttpCommand());
            Assert.Equal("/next", second.RequestPath);
        }

        [Fact]
        public void GzipBody_IsInflated()
        {
            MemoryStream zipped = new MemoryStream();
            // leaveOpen true keeps zipped usable after the GZipStream is disposed, and that
            // dispose writes the gzip trailer before ToArray. Content-Length is the compressed
            // length.
            using (GZipStream gz = new GZipStream(zipped, CompressionMode.Compress, true))
            {
                byte[] text = Encoding.UTF8.GetBytes("<propfind/>");
                gz.Write(text, 0, text.Length);
            }
            byte[] body = zipped.ToArray();

            HttpRequest req = TestEnv.Request("PROPFIND / HTTP/1.1\r\nHost: h\r\nContent-Encoding: gzip\r\nContent-Length: " + body.Length + "\r\n\r\n", body);

            Assert.Equal("<propfind/>", req.ReadWholeBodyContent());
        }

        [Fact]
        public void Cookie_ValueIsFoundAmongOthers()
        {
            HttpRequest req = TestEnv.Request("GET / HTTP/1.1\r\nHost: h\r\nCookie: a=1; LastModified=2024-01-02T03:04:05.0000000Z; b=2\r\n\r\n");

            Assert.Equal("2024-01-02T03:04:05.0000000Z", req.GetCookieValue("LastModified"));
            Assert.Null(req.GetCookieValue("missing"));
        }

        [Fact]
        public void Cookie_ValueKeepsItsEqualsSigns()
        {
            // The value must come back whole with its == padding, so the name is split off at the
            // first equals sign only.
            HttpRequest req = TestEnv.Request("GET / HTTP/1.1\r\nHost: h\r\nCookie: sid=YWJjZA==; b=2\r\n\r\n");

            Assert.Equal("YWJjZA==", req.GetCookieValue("sid"));
        }

        [Fact]
        public void TripleDES_EncryptsWithAKeyFromThePassword()
        {
            Assert.Equal(Encrypt("pass1", "hello"), Encrypt("pass1", "hello"));
            Assert.NotEqual(Encrypt("pass1", "hello"), Encrypt("pass2", "hello"));
        }

        /// <summary>
        /// ms is read only after Close, so the whole output of the encrypting writer is compared.
        /// </summary>
        private static byte[] Encrypt(string password, string text)
        {
            MemoryStream ms = new MemoryStream();
            var encryptor = new WebDAVProxyCore.Util.Encryption.TripleDES(ms, password);
            byte[] data = Encoding.UTF8.GetBytes(text);
            encryptor.Encrypt(data, 0, data.Length);
            encryptor.Close();
            return ms.ToArray();
        }
    }
}
