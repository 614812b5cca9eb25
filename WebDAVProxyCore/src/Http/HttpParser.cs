/*
 * Parses an HTTP message from a BinaryReader and rebuilds header blocks for the upstream WebDAV
 * server. ParseHttpCommand or ReadHeader must run first: they fill httpFirstLine, the
 * case-insensitive Headers map, HeaderBlock and the body-length fields, and may attach an
 * HttpChunkBody when Transfer-Encoding is chunked. The body readers use that state to return raw,
 * de-chunked or gzip-decompressed bytes, and CustStream wraps the parser so GZipStream can pull
 * from it. The Construct methods replay the stored headers minus selected ones, rewrite Host to
 * the fixed WebDAV host when needed, and append a session cookie from the request's data set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using WebDAVProxyCore.HttpSocket;
using WebDAVProxyCore.Util;
using System.Net;
using TALRORO.Common;

namespace WebDAVProxyCore.Http
{
	/// <summary>
	/// Keeps the state of one parsed message; the body read methods share contentReaded and
	/// httpChunkBody, so they must be called in sequence on one parser.
	/// </summary>
	public class HttpParser
	{
		BinaryReader sReader;
		/// <summary>
		/// Counts raw body bytes consumed on the non-chunked paths, compared against httpBodyLength
		/// to detect the end of the body.
		/// </summary>
		long contentReaded = 0;

        public string HeaderContent { get { return HeaderBlock.ToString(); } }

        /// <summary>
        /// Set only when ReadHeader sees Transfer-Encoding: chunked; every body reader switches to
        /// chunk decoding when it is non-null.
        /// </summary>
        HttpChunkBody httpChunkBody;
		public string httpFirstLine;
		/// <summary>
		/// Created on the first gzip read and kept, so decompression state carries across
		/// ReadBodyContent calls.
		/// </summary>
		GZipStream gzipStream;

		/// <summary>
		/// Stays -1 unless a Content-Length header is seen; X-Expected-Entity-Length and
		/// Content-Range change ContentLength but not this limit.
		/// </summary>
		long httpBodyLength = -1;
		public string CustDomain = null;
        public Dictionary<string, string> Headers;
		public long ContentLength;
		public long TotalFileSize;
		public string SrcHost;
		public StringBuilder HeaderBlock;
		public bool isSSLRequest = false;
		public bool ToCloseConnection;

		public HttpParser() { }
		/// <summary>
		/// Headers uses OrdinalIgnoreCase, so "content-length" and "Content-Length" hit the same
		/// entry and a repeated header keeps its last value.
		/// </summary>
		public HttpParser(BinaryReader reader)
		{
			sReader = reader;
			Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HeaderBlock = new StringBuilder();
        }
		/// <summary>
		/// Returns false rather than throwing when the request line cannot be read; callers check
		/// the return value.
		/// </summary>
		public bool ParseHttpCommand()
		{
			string line = "";
			DateTime start = DateTime.Now;
			try
			{
				int readtimes = 0;
				// Skips blank lines before the request line, giving up after three reads;
				// readtimes ends as 4 when all three were empty.
				while (readtimes++ < 3)
				{
					line = sReader.ReadLine();
					if (!String.IsNullOrEmpty(line))
						break;
				}

				if (string.IsNullOrEmpty(line))
				{
					LogUtil.LogInfo("Failed to read http header (command line), cost=" + DateTime.Now.Subtract(start).TotalMilliseconds + "ms; read times=" + readtimes);
					return false;
				}
				httpFirstLine = ParseFirstLine(line);
				return true;
			}
			catch (IOException)
			{
				var span = DateTime.Now.Subtract(start);
				return false;
			}
			catch (System.TimeoutException)
			{
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}
		protected virtual string ParseFirstLine(string firstLine)
		{
			return firstLine;
		}

		protected virtual void TryParseToken()
		{
			return;
		}
		/// <summary>
		/// Reads header lines until an empty or null line, which is also appended so HeaderBlock
		/// ends with the blank separator line.
		/// </summary>
		public virtual void ReadHeader()
		{
			// Reads the first line only if ParseHttpCommand has not been called yet, so both call
			// orders work.
			if (String.IsNullOrEmpty(httpFirstLine))
			{
				ParseHttpCommand();
			}
			if (!String.IsNullOrEmpty(httpFirstLine))
			{
				HeaderBlock.StandardAppendLine(httpFirstLine);
			}

			//parse token if has
			TryParseToken();
			string line = "";

			// The loop also stops when the system shutdown flag is raised, leaving the header
			// partly read.
			while (!WellaNoSystem.Instance.IsShuttingDown)
			{
				try
				{
					line = sReader.ReadLine();
					if (!String.IsNullOrEmpty(line))
					{
						// Any line beginning with "Host" is kept as an "x-Host" header, its value
						// becomes SrcHost, and the line is then replaced by the fixed WebDAV host
						// before the normal handling below.
						if (!line.StartsWith("Connection", StringComparison.OrdinalIgnoreCase)
							&& line.StartsWith("Host", StringComparison.OrdinalIgnoreCase))
						{
							//Save the original host header
							line = @"x-" + line;
							var tuple = parseLine(line);
							Headers[tuple.Item1] = tuple.Item2;
							HeaderBlock.StandardAppendLine(line);

							//Parse the original host
							var tupleHost = parseLine(line);
							if (tupleHost != null)
							{
								SrcHost = tupleHost.Item2;
							}

							TryParseToken();
							// From here the replaced line is parsed like any other, so
							// Headers["Host"] and HeaderBlock hold the fixed host instead of the
							// client's.
							line = @"Host:webdav.wellano.com"; //always use WebDAV host
						}

						var tuple1 = parseLine(line);
						// Lines without a colon, or starting with one, are logged and skipped
						// without being added to HeaderBlock.
						if (tuple1 == null)
						{

							LogUtil.LogError("Catch err in HttpParser.ReadHeader: tupleKV is null. line:" + line);
							continue;
						}
						string key = tuple1.Item1;
						string val = tuple1.Item2;
						HeaderBlock.StandardAppendLine(line);
						// Content-Length fixes both the reported size and the body read limit;
						// long.Parse throws on a non-numeric value, which the catch below logs and
						// rethrows.
						if (String.Compare(key, "Content-Length", true) == 0)
						{
							string contentlen = val;
							ContentLength = long.Parse(contentlen);
							TotalFileSize = ContentLength;
							httpBodyLength = ContentLength;
						}
						else if (String.Compare(key, "X-Expected-Entity-Length", true) == 0)
						{
							string contentlen = val;
							ContentLength = long.Parse(contentlen);
							TotalFileSize = ContentLength;

						}
						//Content-Range : bytes 0-0/997
						//Content-Range : 0-0/997
						if (String.Compare(key, "Content-Range", true) == 0)
						{
							//parse the range total file size
							string bytes = "bytes ";
							if (val.StartsWith(bytes))
								val = val.Substring(bytes.Length);
							int pos = val.IndexOf("/");
							string totalLen = val.Substring(pos + 1);
							long parsedTotal;
							if (long.TryParse(totalLen, out parsedTotal))
							{
								TotalFileSize = parsedTotal;
							}

							//parse the range start-end index
							totalLen = val.Substring(0, pos);
							char[] separator =
								{
									'-'
								};
							string[] values = totalLen.Split(separator);
							if (values.Length == 2)
							{
								long dataRangeStart = StringUtil.StrToLong(values[0]);
								long dataRangeEnd = StringUtil.StrToLong(values[1]);

								ContentLength = dataRangeEnd - dataRangeStart + 1;
							}
						}
						if (String.Compare(key, "Content-Encoding", true) == 0)
						{
							bool gzipEncoded = String.Compare(val, "gzip", true) == 0;
						}

						// A chunked body gets a decoder on the same reader, so later body reads go
						// through it instead of the length limit.
						if ((String.Compare(key, "Transfer-Encoding", true) == 0)
							&& (String.Compare(val, "chunked", true) == 0))
						{
							httpChunkBody = new HttpChunkBody(sReader);
						}

						if ((String.Compare(key, "Connection", true) == 0)
							&& (String.Compare(val, "Close", true) == 0))
						{
							ToCloseConnection = true;
						}
						Headers[tuple1.Item1] = tuple1.Item2;
					}
					// A null line from the reader ends the header the same way as an empty one.
					if (string.IsNullOrEmpty(line))
					{
						HeaderBlock.StandardAppendLine(line);
						break;
					}
				}
				catch (Exception ee)
				{
					LogUtil.LogError("Catch err in HttpParser.ReadHeader: " + ee.Message + "---" + ee.StackTrace);
					throw ee;
				}
			}

		}
		/// <summary>
		/// Throws when no header was parsed at all; otherwise a missing key yields String.Empty,
		/// never null.
		/// </summary>
		public string ReadHeadValue(string key)
		{
			if (Headers.Count == 0)
			{
				throw new Exception("Header collection is empty");
			}
			if (Headers.ContainsKey(key))
			{
				return Headers[key];
			}
			else
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// Chooses the decoding path from the Content-Encoding header on each call; the gzip path
		/// reads through a CustStream over this parser.
		/// </summary>
		public int ReadBodyContent(byte[] buffer, int offset, int count)
		{
			string contentEncoding = ReadHeadValue("Content-Encoding");

			if (String.Compare(contentEncoding, "gzip", true) == 0)
			{
				if (gzipStream == null)
				{
					Stream stream = new CustStream(this);
					gzipStream = new GZipStream(stream, CompressionMode.Decompress);
				}
				return gzipStream.Read(buffer, offset, count);
			}
			else
			{
				return ReadBodyContentPurely(buffer, offset, count);
			}
		}

		/// <summary>
		/// The chunked branch copies one whole chunk into buffer at offset and ignores count, so
		/// the buffer needs room for the largest chunk.
		/// </summary>
		public int ReadBodyContentPurely(byte[] buffer, int offset, int count)
		{
            if (httpChunkBody != null)
            {
                var data = httpChunkBody.Read();
                if (data == null)
                {
                    //all chunk data read
                    return 0;
                }
                System.Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
                return data.Length;
            }
            else
            {
                // With a known length, returns 0 once every body byte has been consumed, for
                // example after 1000 of 1000 bytes.
                if ((httpBodyLength >= 0) && (contentReaded == httpBodyLength))
                {
                    //No Need to read
                    return 0;
                }

                int totalReadByte = 0;
                int remainByteCnt = count;
                // Caps the request to the bytes left: with httpBodyLength 1000, contentReaded 900
                // and count 4096, only 100 bytes are asked for.
                if ((httpBodyLength > 0) && (remainByteCnt > (httpBodyLength - contentReaded)))
                    remainByteCnt = (int)(httpBodyLength - contentReaded);

                // Performs at most one Read on the base stream per call, so callers must loop
                // until 0 is returned.
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    int c = sReader.BaseStream.Read(buffer, offset + totalReadByte, remainByteCnt);

                    if (c == 0)
                    {

                        break;
                    }
                    totalReadByte += c;
                    contentReaded += c;
                    remainByteCnt -= c;

                    break;
                }

                return totalReadByte;
            }
		}

		/// <summary>
		/// Like ReadBodyContentPurely but uses ReadAndDecode and may replace buffer through ref
		/// when a decoded chunk does not fit after offset, so callers must keep using the returned
		/// array.
		/// </summary>
		public int ReadChunkedBodyContentPurely(ref byte[] buffer, int offset, int count)
		{
            if (httpChunkBody != null)
            {
                var data = httpChunkBody.ReadAndDecode();
                if (data == null)
                {
                    //all chunk data read
                    return 0;
                }
                if (offset + data.Length > buffer.Length)
                {
                    //读入的数据过大/buffer空间不够
                    buffer = new byte[offset + data.Length];
                }
                System.Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
                return data.Length;
            }
            else
            {
                if ((httpBodyLength >= 0) && (contentReaded == httpBodyLength))
                {
                    //No Need to read
                    return 0;
                }

                int totalReadByte = 0;
                int remainByteCnt = count;
                // Unlike ReadBodyContentPurely, a known length of 0 also caps the read, to zero
                // bytes.
                if ((httpBodyLength >=0) && (remainByteCnt > (httpBodyLength - contentReaded)))
                    remainByteCnt = (int)(httpBodyLength - contentReaded);

                // Reads through the BinaryReader itself rather than its BaseStream.
                int c = sReader.Read(buffer, offset + totalReadByte, remainByteCnt);

                if (c == 0)
                {
                    return 0;
                }
                totalReadByte += c;
                contentReaded += c;
                remainByteCnt -= c;

                return totalReadByte;
            }

		}

		/// <summary>
		/// Reads and discards decoded chunks until the decoder returns null; it does nothing for
		/// non-chunked bodies.
		/// </summary>
		public void CloseRequeset()
		{
			while (!TALRORO.Common.WellaNoSystem.Instance.IsShuttingDown)
			{
				if (httpChunkBody == null)
					break;
				byte[] chunkDatHeader = httpChunkBody.ReadAndDecode();

				if (chunkDatHeader == null)
					break;
			}
		}


		/// <summary>
		/// For chunked bodies copies one decoded chunk without checking count; otherwise falls back
		/// to the three-argument ReadBodyContent and its gzip handling.
		/// </summary>
		public int ReadBodyContent(byte[] buffer, int offset, int count, bool onlydataNoChunkedBoundary)
		{
			if (httpChunkBody != null)
			{
				byte[] data = httpChunkBody.ReadAndDecode();
				if (data == null)
				{
					//all chunk data read
					return 0;
				}
				System.Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
				return data.Length;
			}
			return ReadBodyContent(buffer, offset, count);
		}

		/// <summary>
		/// Returns an empty string when there is no positive ContentLength and no chunked body, so
		/// a body with unknown length is not read.
		/// </summary>
		public string ReadWholeBodyContent()
		{
			StringBuilder content = new StringBuilder();
			if (ContentLength > 0 || httpChunkBody != null)
			{
				byte[] buffer = new byte[128 * 1024];
				// Chunked bodies without gzip are read through a CustStream; gzip bodies go
				// through ReadBodyContent, which already wraps a CustStream in a GZipStream.
				Stream chunked = httpChunkBody != null && String.Compare(ReadHeadValue("Content-Encoding"), "gzip", true) != 0 ? new CustStream(this) : null;

				while (!WellaNoSystem.Instance.IsShuttingDown)
				{
					int c = chunked != null ? chunked.Read(buffer, 0, buffer.Length) : ReadBodyContent(buffer, 0, buffer.Length);
					if (c <= 0)
						break;

					// Each block of up to 128 KB is turned into text with UTF-8 on its own before
					// being appended.
					content.Append(Encoding.UTF8.GetString(buffer, 0, c));
				}
			}
			return content.ToString();
		}

		/// <summary>
		/// Splits at the first colon and trims both sides, so "Host: a:8080" gives key "Host" and
		/// value "a:8080".
		/// </summary>
		Tuple<string, string> parseLine(string line)
		{

			int idx = line.IndexOf(":");
			// Returns null when there is no colon or the key would be empty; ReadHeader checks for
			// this.
			if (idx <= 0) return null;
			string left = line.Substring(0, idx).Trim();
			string right = line.Substring(idx + 1).Trim();
			return new Tuple<string, string>(left, right);
		}


		/// <summary>
		/// Rebuilds the stored request for a byte range: rangeReq true sends a standard Range
		/// header, otherwise x-startByte and x-numBytes; start 100 and end 199 give x-numBytes 100.
		/// </summary>
		public string ConstructRangeReqHeader(long start, long end, bool rangeReq, HttpRequest req)
		{
            var ds = req.GetConstructDataSet(req.WindowsSSID);
            bool isUserStoredinWindowsCredentialManager = ds.IsNameOrPasswordExist;

			StringBuilder reqHeader = new StringBuilder();
			reqHeader.StandardAppendLine(httpFirstLine);
			// Range, Accept-Encoding and Cookie are dropped here because fresh values are appended
			// after the loop.
			foreach (var item in Headers)
			{

				if (string.Compare(item.Key ?? "", "Range", true) == 0)
					continue;
				if (string.Compare(item.Key ?? "", "Accept-Encoding", true) == 0)
					continue;
				if (string.Compare(item.Key ?? "", "Cookie", true) == 0)
					continue;
				// Host is rewritten to the fixed WebDAV host when the data set holds a stored name
				// or password, or when the value begins with "auto".
				if ((string.Compare(item.Key ?? "", "host", true) == 0
					&& isUserStoredinWindowsCredentialManager)
					|| (string.Compare(item.Key, "host", true) == 0 && item.Value.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
					)
				{
					reqHeader.StandardAppendLine(item.Key + ": webdav.wellano.com");
					continue;
				}
				reqHeader.StandardAppendLine(item.Key + ":" + item.Value);
			}

            // login runs before sessionID is read, so the cookie carries the session of that
            // login.
            ds.login();
            string SessionID = ds.sessionID;
			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			reqHeader.StandardAppendLine("Accept-Encoding:GZIP");
			if (!rangeReq)
			{
				reqHeader.StandardAppendLine("x-startByte:" + start.ToString());
				reqHeader.StandardAppendLine("x-numBytes:" + (end - start + 1).ToString());
			}
			else
			{
				reqHeader.StandardAppendLine("Range:bytes=" + start.ToString() + "-" + end.ToString());
			}
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}
		/// <summary>
		/// Replaces any If-Modified-Since and User-Agent with the given time and the proxy's own
		/// agent string.
		/// </summary>
		public string ConstructDFReqHeaderWithModifyTime(DateTime lastModifytimeUtc, HttpRequest req)
		{
            var ds = req.GetConstructDataSet(req.WindowsSSID);
            bool isUserStoredinWindowsCredentialManager = ds.IsNameOrPasswordExist;

			StringBuilder reqHeader = new StringBuilder();
			reqHeader.StandardAppendLine(httpFirstLine);

			foreach (var item in Headers)
			{

				if (string.Compare(item.Key ?? "", "If-Modified-Since", true) == 0)
					continue;
				if (string.Compare(item.Key ?? "", "User-Agent", true) == 0)
					continue;
				if (string.Compare(item.Key ?? "", "Cookie", true) == 0)
					continue;
				if ((string.Compare(item.Key, "host", true) == 0
					&& isUserStoredinWindowsCredentialManager)
					|| (string.Compare(item.Key, "host", true) == 0 && item.Value.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
					)
				{
					reqHeader.StandardAppendLine("Host: webdav.wellano.com");
					continue;

				}
				reqHeader.StandardAppendLine(item.Key + ":" + item.Value);
			}

			ds.login();
            string SessionID = ds.sessionID;

			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			// The format appends a literal GMT without converting, so the argument must already be
			// UTC.
			reqHeader.StandardAppendLine("If-Modified-Since:" + lastModifytimeUtc.ToString(@"ddd, dd MMM yyyy HH:mm:ss \G\M\T"));
			reqHeader.StandardAppendLine("User-Agent:WellaNo WebDAV Proxy Server");
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}

		/// <summary>
		/// Builds a minimal GET for req.RequestPath with only Host, session cookie and User-Agent,
		/// escaping the path for the request line.
		/// </summary>
		public string ConstructDFReqHeader(HttpRequest req)
		{
            var ds = req.GetConstructDataSet(req.WindowsSSID);
            bool isUserStoredinWindowsCredentialManager = ds.IsNameOrPasswordExist;
			StringBuilder reqHeader = new StringBuilder();
            reqHeader.StandardAppendLine("GET " + Uri.EscapeUriString(req.RequestPath) + " HTTP/1.1");
			reqHeader.StandardAppendLine("Host: webdav.wellano.com");
			ds.login();
            string SessionID = ds.sessionID;
			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			reqHeader.StandardAppendLine("User-Agent:WellaNo WebDAV Proxy Server");
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}

		/// <summary>
		/// Forwards to the three-argument overload with an empty ETag, which leaves stored ETag
		/// values unchanged.
		/// </summary>
		public string ConstructDFReqHeader(long filelength, bool compressed = false)
		{
			return ConstructDFReqHeader(filelength, compressed, "");
		}
		/// <summary>
		/// Builds a 200 OK response header from the stored headers, dropping length, range,
		/// transfer, encoding and connection headers and ending with Content-Length set to
		/// filelength.
		/// </summary>
		public string ConstructDFReqHeader(long filelength, bool compressed = false, string eTag = "")
		{
			StringBuilder respHeader = new StringBuilder();
			respHeader.StandardAppendLine("HTTP/1.1 200 OK");
			//Response
			foreach (var item in Headers)
			{
				string key = item.Key;
				string val = item.Value;
				// The ETag is replaced only when a non-empty eTag is given; the key match ignores
				// case.
				if (!string.IsNullOrEmpty(eTag))
				{
					if (string.Compare(key, "ETAG", true) == 0)
					{
						val = eTag;
					}
				}

				if (string.Compare(key ?? "", "Content-Length", true) == 0)
					continue;
				if (string.Compare(key ?? "", "Content-Range", true) == 0)
					continue;
				if (string.Compare(key ?? "", "Transfer-Encoding", true) == 0)
					continue;
				if (string.Compare(key ?? "", "Content-Encoding", true) == 0)
					continue;
				if (string.Compare(key ?? "", "Connection", true) == 0)
					continue;
				respHeader.StandardAppendLine(key + ":" + val);
			}

			respHeader.StandardAppendLine("Content-Length:" + filelength.ToString());

			respHeader.StandardAppendLine("");
			return respHeader.ToString();
		}

		/// <summary>
		/// Rebuilds the stored request as one block of an upload: Content-Length is the block size
		/// and x-offset, x-filesize and x-uploadID place it, so offset 0, filesize 1000 and
		/// blocksize 500 send the first half.
		/// </summary>
		public string ConstructPUTReqHeader(long offset, long filesize, long blocksize, string uploadID, HttpRequest req)
		{
			var dateset = req.GetConstructDataSet(req.WindowsSSID);
            bool isUserStoredinWindowsCredentialManager = dateset.IsNameOrPasswordExist;

			StringBuilder reqHeader = new StringBuilder();
			reqHeader.StandardAppendLine(httpFirstLine);
			foreach (var item in Headers)
			{
				if (string.Compare(item.Key ?? "", "Content-Length", true) == 0)
					continue;
				if (string.Compare(item.Key, "Transfer-Encoding", true) == 0)
					continue;
				if (string.Compare(item.Key ?? "", "Cookie", true) == 0)
					continue;
				if ((string.Compare(item.Key, "host", true) == 0
					&& isUserStoredinWindowsCredentialManager)
					|| (string.Compare(item.Key, "host", true) == 0 && item.Value.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
					)
				{
					reqHeader.StandardAppendLine("Host: webdav.wellano.com");
					continue;

				}
				reqHeader.StandardAppendLine(item.Key + ":" + item.Value);
			}

			dateset.login();
            string SessionID = dateset.sessionID;
			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			reqHeader.StandardAppendLine("Content-Length:" + blocksize.ToString());
			reqHeader.StandardAppendLine("x-offset:" + offset.ToString());
			reqHeader.StandardAppendLine("x-filesize:" + filesize.ToString());
			reqHeader.StandardAppendLine("x-uploadID:" + uploadID);
			reqHeader.StandardAppendLine("x-gzipped:true");
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}

		/// <summary>
		/// Builds a whole-file PUT from scratch at offset 0 with the client's Host from req kept as
		/// x-Host, instead of replaying this parser's headers.
		/// </summary>
		public string ConstructPUTReqHeader(string filepath, long filesize, long length, HttpRequest req)
		{
			var dateset = req.GetConstructDataSet(req.WindowsSSID);
            bool isUserStoredinWindowsCredentialManager = dateset.IsNameOrPasswordExist;

			StringBuilder reqHeader = new StringBuilder();
			reqHeader.StandardAppendLine(string.Format("PUT {0} HTTP/1.1", Uri.EscapeUriString(filepath)));
			reqHeader.StandardAppendLine("Host: webdav.wellano.com");
			reqHeader.StandardAppendLine("x-Host: " + req.Headers["Host"]);
			dateset.login();
            string SessionID = dateset.sessionID;
			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			reqHeader.StandardAppendLine("Content-Length:" + length.ToString());
			reqHeader.StandardAppendLine("x-offset:" + 0.ToString());
			reqHeader.StandardAppendLine("x-filesize:" + filesize.ToString());
			reqHeader.StandardAppendLine("x-uploadID:aaaaa");
			reqHeader.StandardAppendLine("If:(<opaquelocktoken:bdcde22e-bdd4-41b6-a915-e9db8c5be85c>)");
			reqHeader.StandardAppendLine("User-Agent:WellaNo WebDAV Proxy Server");
			reqHeader.StandardAppendLine("x-gzipped:true");
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}

		/// <summary>
		/// Replays the stored request with its Destination and Cookie removed, then appends the
		/// given destination and a fresh session cookie.
		/// </summary>
		public string ConstructMOVEReqHeader(string destination, HttpRequest req)
		{
			bool isUserStoredinWindowsCredentialManager = req.GetConstructDataSet(req.WindowsSSID).IsNameOrPasswordExist;

			StringBuilder reqHeader = new StringBuilder();
			reqHeader.StandardAppendLine(httpFirstLine);
			foreach (var item in Headers)
			{

				if (string.Compare(item.Key ?? "", "Destination", true) == 0)
					continue;
				if (string.Compare(item.Key ?? "", "Cookie", true) == 0)
					continue;
				if ((string.Compare(item.Key ?? "", "host", true) == 0
					&& isUserStoredinWindowsCredentialManager)
					|| (string.Compare(item.Key, "host", true) == 0 && item.Value.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
					)
				{
					reqHeader.StandardAppendLine("Host: webdav.wellano.com");
					continue;
				}
				reqHeader.StandardAppendLine(item.Key + ":" + item.Value);
			}
			req.GetConstructDataSet(req.WindowsSSID).login();
			string SessionID = req.GetConstructDataSet(req.WindowsSSID).sessionID;
			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			reqHeader.StandardAppendLine("Destination:" + destination);
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}


		/// <summary>
		/// Replays the stored PROPFIND minus Transfer-Encoding and Cookie and asks for a gzip
		/// response through Accept-Encoding.
		/// </summary>
		public string ConstructPROPFINDReqHeader(HttpRequest req)
		{
			bool isUserStoredinWindowsCredentialManager = req.GetConstructDataSet(req.WindowsSSID).IsNameOrPasswordExist;

			StringBuilder reqHeader = new StringBuilder();
			reqHeader.StandardAppendLine(httpFirstLine);
			foreach (var item in Headers)
			{

				if (string.Compare(item.Key, "Transfer-Encoding", true) == 0)
					continue;
				if (string.Compare(item.Key ?? "", "Cookie", true) == 0)
					continue;
				if ((string.Compare(item.Key, "host", true) == 0
					&& isUserStoredinWindowsCredentialManager)
					|| (string.Compare(item.Key, "host", true) == 0 && item.Value.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
					)
				{
					reqHeader.StandardAppendLine(item.Key + ": webdav.wellano.com");
					continue;
				}
				reqHeader.StandardAppendLine(item.Key + ":" + item.Value);
			}
			req.GetConstructDataSet(req.WindowsSSID).login();
			string SessionID = req.GetConstructDataSet(req.WindowsSSID).sessionID;
			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			reqHeader.StandardAppendLine("Accept-Encoding:GZIP");
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}

		/// <summary>
		/// Generic forwarder for other commands: drops Cookie, Accept-Encoding and
		/// Transfer-Encoding and appends only the session cookie.
		/// </summary>
		public string ConstructCommadBaseReqHeader(HttpRequest req)
		{
			bool isUserStoredinWindowsCredentialManager = req.GetConstructDataSet(req.WindowsSSID).IsNameOrPasswordExist;

			StringBuilder reqHeader = new StringBuilder();
			reqHeader.StandardAppendLine(httpFirstLine);
			foreach (var item in Headers)
			{

				if (string.Compare(item.Key ?? "", "Cookie", true) == 0)
					continue;
				if (string.Compare(item.Key, "Accept-Encoding", true) == 0)
					continue;
				if (string.Compare(item.Key, "Transfer-Encoding", true) == 0)
					continue;
				if ((string.Compare(item.Key, "host", true) == 0
					&& isUserStoredinWindowsCredentialManager)
					|| (string.Compare(item.Key, "host", true) == 0 && item.Value.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
					)
				{
					reqHeader.StandardAppendLine(item.Key + ": webdav.wellano.com");
					continue;
				}
				reqHeader.StandardAppendLine(item.Key + ":" + item.Value);
			}
			req.GetConstructDataSet(req.WindowsSSID).login();
			string SessionID = req.GetConstructDataSet(req.WindowsSSID).sessionID;
			reqHeader.StandardAppendLine("Cookie: webdav_sesID=" + SessionID);
			reqHeader.StandardAppendLine("");
			return reqHeader.ToString();
		}
	}
	/// <summary>
	/// Read-only, non-seekable stream over the parser's de-chunked body, used as the source for
	/// GZipStream and whole-body reads.
	/// </summary>
	class CustStream : Stream
	{
		HttpParser _parser;
		/// <summary>
		/// Holds decoded bytes fetched but not yet handed to the caller; it starts empty and is
		/// reallocated on each refill and drain.
		/// </summary>
		byte[] leftBuffer = new byte[0];
		public CustStream(HttpParser parser)
		{
			_parser = parser;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void Flush()
		{
		}


		/// <summary>
		/// Reports the parser's ContentLength, which may be a range length or stay at its default
		/// rather than the bytes this stream yields.
		/// </summary>
		public override long Length
		{
			get { return _parser.ContentLength; }
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}


		/// <summary>
		/// Returns 0 only when no buffered bytes are left and the refill produced none, which
		/// readers such as GZipStream take as end of stream.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			Stopwatch sw = new Stopwatch();
			sw.Start();
			// Refills only when fewer bytes are buffered than requested; the new data is read in
			// after the leftover bytes.
			if (leftBuffer.Length < count)
			{
				byte[] chunkBuff = new byte[512 * 1024];
				int chunkBuffSize = chunkBuff.Length - leftBuffer.Length;
				// The buffer is passed by ref because a large decoded chunk can make the parser
				// replace it with a bigger array.
				int readRet = _parser.ReadChunkedBodyContentPurely(ref chunkBuff, leftBuffer.Length, chunkBuffSize);
				// The leftover bytes are copied in front of the new data after the read, so a
				// replaced buffer still gets them.
				Buffer.BlockCopy(leftBuffer, 0, chunkBuff, 0, leftBuffer.Length);

				leftBuffer = new byte[leftBuffer.Length + readRet];
				Buffer.BlockCopy(chunkBuff, 0, leftBuffer, 0, leftBuffer.Length);
			}

			// Hands out at most count bytes; with 10000 buffered and count 4096, 4096 are copied
			// out and 5904 kept for the next call.
			var balanceCount = count;
			if (balanceCount > leftBuffer.Length)
			{
				balanceCount = leftBuffer.Length;
			}
			if (balanceCount > 0)
			{
				Buffer.BlockCopy(leftBuffer, 0, buffer, offset, balanceCount);
				if (leftBuffer.Length - balanceCount > 0)
				{
					byte[] temp = new byte[leftBuffer.Length - balanceCount];
					Buffer.BlockCopy(leftBuffer, balanceCount, temp, 0, leftBuffer.Length - balanceCount);
					leftBuffer = temp;
				}
				else
				{
					leftBuffer = new byte[0];
				}
			}
			sw.Stop();
			return balanceCount;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
