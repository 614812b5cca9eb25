using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ClassLibrary1.API;
using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Base of every API call. SendRequestToServer builds the URL (and body) and calls
    /// BeginSendRequest, which sends it over HttpClient on a pool thread, reads the answer into
    /// mapResults and then calls EndRequestToServer exactly once, on success and on failure.
    /// The answer is an HTML page of &lt;p&gt;KEY=VALUE&lt;/p&gt; lines; a key that comes again
    /// is stored as KEY_1, KEY_2 ... and KEY_NUM holds the highest suffix. A download writes the
    /// body to the given stream and takes the RETURN_* values from the response headers.
    /// </summary>
    public abstract class APIBase<T> : APICommandBase
    {
        /// <summary>fRet.status of a request cancelled through ReqCancellation or the progress callback.</summary>
        public const int StatusCancelled = 1000;

        private static readonly HttpClient httpClient = CreateHttpClient();

        private static readonly Regex paragraph = new Regex("<p>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The values of the last answer, by key (RETURN_STATUS, RETURN_STATUSDESCR ...).
        /// </summary>
        protected Dictionary<string, string> mapResults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Name shown in the progress of an upload or download.
        /// </summary>
        protected string fileName;

        private Action<FuncResult<T>> actionCallback;
        private int callbackCalls;

        /// <summary>
        /// Called once with the result of the call.
        /// </summary>
        public Action<FuncResult<T>> ActionCallback
        {
            get
            {
                if (actionCallback == null)
                {
                    return null;
                }
                Action<FuncResult<T>> callback = actionCallback;
                return r =>
                {
                    Interlocked.Increment(ref callbackCalls);
                    callback(r);
                };
            }
            set { actionCallback = value; }
        }

        /// <summary>
        /// Runs the call as another user: its SesID is sent in place of the global session.
        /// </summary>
        public ICustomers CurrentUser { get; set; }

        private string sesID;

        /// <summary>
        /// The session ID sent with the call: the one set here (an empty one too: that user has none),
        /// else CurrentUser's, else the global one.
        /// </summary>
        public string SesID
        {
            get
            {
                if (sesID != null)
                {
                    return sesID;
                }
                if (CurrentUser != null && !string.IsNullOrEmpty(CurrentUser.SesID))
                {
                    return CurrentUser.SesID;
                }
                return WellaNoSystem.Instance.SessionID;
            }
            set { sesID = value; }
        }

        /// <summary>
        /// Cancels the request; the call then ends with status StatusCancelled.
        /// </summary>
        public CancellationToken ReqCancellation { get; set; }

        protected APIBase()
        {
        }

        public abstract void SendRequestToServer();

        /// <summary>
        /// Called once when the request has ended. fRet.Result tells whether an answer was received;
        /// if not, fRet.Description tells why.
        /// </summary>
        protected abstract void EndRequestToServer(FuncResult<bool> fRet);

        /// <summary>
        /// Fills the result from mapResults after a successful answer.
        /// </summary>
        protected virtual void GetValueFromServer(FuncResult<T> fres)
        {
            fres.Result = true;
        }

        /// <summary>
        /// Gives the stream that the answer is read from.
        /// </summary>
        protected virtual Stream GetCustStream(Stream resStream)
        {
            return resStream;
        }

        /// <summary>
        /// Ends a call the usual way: RETURN_STATUS 0 fills the value through GetValueFromServer,
        /// another status fails with the server's description, then the callback (the one given
        /// here, else ActionCallback) gets the result.
        /// </summary>
        protected void endRequestToServer(FuncResult<bool> fRet, Action<FuncResult<T>> callback = null)
        {
            FuncResult<T> result = new FuncResult<T>();
            result.status = fRet.status;
            if (fRet.Result)
            {
                string status;
                string descr;
                mapResults.TryGetValue("RETURN_STATUSDESCR", out descr);
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    result.status = StringUtil.StrToInt(status, -1);
                    if (status == "0")
                    {
                        result.Description = string.IsNullOrEmpty(descr) ? DictUtil.GetResource("API.Successful") : descr;
                        GetValueFromServer(result);
                    }
                    else
                    {
                        result.Result = false;
                        if (!string.IsNullOrEmpty(descr))
                        {
                            result.Description = descr;
                        }
                        else
                        {
                            result.Description = DictUtil.GetResource(status == "1" ? "API.NotLogOn" : "API.Error");
                        }
                    }
                }
                else
                {
                    result.Result = false;
                    result.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                result.Result = false;
                result.Description = string.IsNullOrEmpty(fRet.Description) ? DictUtil.GetResource("API.Network.Error") : fRet.Description;
            }
            Action<FuncResult<T>> done = callback ?? ActionCallback;
            if (done != null)
            {
                done(result);
            }
        }

        #region URLs

        /// <summary>
        /// UrlBase + relPath with its query begun; addClientInfo adds XOS and XDotNetVersion.
        /// Callers append "&amp;name=value".
        /// </summary>
        protected string GetBaseUrl(string relPath, bool addClientInfo = false)
        {
            string url = WellaNoSystem.Instance.UrlBase + relPath;
            if (url.IndexOf('?') < 0)
            {
                url += "?";
            }
            if (addClientInfo)
            {
                url = AppendParameter(url, "XOS=" + UriUtil.EscapeDataString(APIConfig.XOS)
                    + "&XDotNetVersion=" + UriUtil.EscapeDataString(APIConfig.XDotNetVersion));
            }
            return url;
        }

        /// <summary>
        /// GetBaseUrl with the session: ...?sesID=&lt;session&gt;.
        /// </summary>
        protected string GetBaseUrlWithSessionID(string relPath, bool addClientInfo = false)
        {
            return AppendParameter(GetBaseUrl(relPath, addClientInfo), "sesID=" + UriUtil.EscapeDataString(SesID));
        }

        /// <summary>
        /// The same as GetBaseUrlWithSessionID (share, contact and app-store pages).
        /// </summary>
        protected string GetUrlWithSessionID(string relPath, bool addClientInfo = false)
        {
            return GetBaseUrlWithSessionID(relPath, addClientInfo);
        }

        /// <summary>
        /// GetBaseUrl for callers that add the session themselves.
        /// </summary>
        protected string GetBaseUrlWithoutSessionID(string relPath, bool addClientInfo = false)
        {
            return GetBaseUrl(relPath, addClientInfo);
        }

        private static string AppendParameter(string url, string parameter)
        {
            if (url.EndsWith("?") || url.EndsWith("&"))
            {
                return url + parameter;
            }
            return url + "&" + parameter;
        }

        #endregion

        #region transport

        /// <summary>
        /// Sends the request on a pool thread and ends in EndRequestToServer.
        /// With files: a multipart/form-data POST (postData is then ignored).
        /// With postData: a form POST. Otherwise a GET.
        /// With downloadTo: the body is written to that stream (from its position, asking the
        /// server for the rest of the file when the position is past 0).
        /// </summary>
        protected void BeginSendRequest(string url, string postData = "", List<UploadFileInfo> files = null,
            Stream downloadTo = null, Action<ProgressInfo> progress = null, string contentType = "")
        {
            Interlocked.Exchange(ref callbackCalls, 0);
            Task.Run(() => SendAndEnd(url, postData, files, downloadTo, progress, contentType));
        }

        private async Task SendAndEnd(string url, string postData, List<UploadFileInfo> files,
            Stream downloadTo, Action<ProgressInfo> progress, string contentType)
        {
            FuncResult<bool> fRet = new FuncResult<bool>();
            CancellationToken token = ReqCancellation;
            try
            {
                mapResults.Clear();
                using (HttpRequestMessage request = BuildRequest(url, postData, files, downloadTo, progress, contentType, token))
                using (HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    if (downloadTo != null)
                    {
                        await ReadDownload(response, downloadTo, progress, token).ConfigureAwait(false);
                        fRet.Result = true;
                    }
                    else if (!response.IsSuccessStatusCode)
                    {
                        fRet.Description = DictUtil.GetResource("API.Network.Error") + " (HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ")";
                    }
                    else
                    {
                        using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (StreamReader reader = new StreamReader(GetCustStream(body), Encoding.UTF8))
                        {
                            string text = await reader.ReadToEndAsync().ConfigureAwait(false);
                            foreach (KeyValuePair<string, string> kv in ParseResults(text))
                            {
                                mapResults[kv.Key] = kv.Value;
                            }
                        }
                        fRet.Result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                fRet.Result = false;
                if (FindInner<OperationCanceledException>(ex) != null)
                {
                    fRet.status = StatusCancelled;
                    fRet.Description = "The request was cancelled.";
                }
                else
                {
                    fRet.Description = DictUtil.GetResource("API.Network.Error") + " (" + InnermostMessage(ex) + ")";
                    LogUtil.LogError("[APIBase] " + GetType().Name + ": " + fRet.Description);
                }
            }

            try
            {
                EndRequestToServer(fRet);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[APIBase] " + GetType().Name + " could not read the answer: " + ex.Message + " -- " + ex.StackTrace);
                // The answer could not be read: the caller still gets its one result.
                if (Interlocked.CompareExchange(ref callbackCalls, 0, 0) == 0 && actionCallback != null)
                {
                    FuncResult<T> failed = new FuncResult<T>();
                    failed.status = fRet.status;
                    failed.Description = DictUtil.GetResource("API.ServerUnknowError");
                    try
                    {
                        actionCallback(failed);
                    }
                    catch (Exception cbEx)
                    {
                        LogUtil.LogError(cbEx);
                    }
                }
            }
        }

        private HttpRequestMessage BuildRequest(string url, string postData, List<UploadFileInfo> files,
            Stream downloadTo, Action<ProgressInfo> progress, string contentType, CancellationToken token)
        {
            HttpRequestMessage request;
            if (files != null && files.Count > 0)
            {
                request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new MultipartUploadContent(new HttpBodyConstructor(files, null), progress, fileName, token);
            }
            else if (!string.IsNullOrEmpty(postData))
            {
                request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(postData, Encoding.UTF8,
                    string.IsNullOrEmpty(contentType) ? "application/x-www-form-urlencoded" : contentType);
            }
            else
            {
                request = new HttpRequestMessage(HttpMethod.Get, url);
            }
            if (downloadTo != null && downloadTo.CanSeek && downloadTo.Position > 0)
            {
                request.Headers.Range = new RangeHeaderValue(downloadTo.Position, null);
            }
            request.Headers.TryAddWithoutValidation("User-Agent", APIConfigBase.UserAgent);
            return request;
        }

        private async Task ReadDownload(HttpResponseMessage response, Stream target, Action<ProgressInfo> progress, CancellationToken token)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
            {
                if (header.Key.StartsWith("RETURN_", StringComparison.OrdinalIgnoreCase))
                {
                    mapResults[header.Key.ToUpperInvariant()] = string.Join(",", header.Value);
                }
            }
            if (mapResults.ContainsKey("RETURN_STATUS"))
            {
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                mapResults["RETURN_STATUS"] = ((int)response.StatusCode).ToString();
                mapResults["RETURN_STATUSDESCR"] = "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
                return;
            }
            long start = 0;
            if (target.CanSeek)
            {
                if (response.StatusCode != HttpStatusCode.PartialContent && target.Position > 0)
                {
                    // the server sent the whole file: write it from the start
                    target.Position = 0;
                }
                start = target.Position;
            }
            long? length = response.Content.Headers.ContentLength;
            ProgressInfo info = new ProgressInfo(length.HasValue ? start + length.Value : 0) { CurrObjName = fileName };
            info.DoneSize = start;
            using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, n, token).ConfigureAwait(false);
                    Report(progress, info, n);
                    token.ThrowIfCancellationRequested();
                }
            }
            await target.FlushAsync().ConfigureAwait(false);
            if (target.CanSeek && target.Length > target.Position)
            {
                target.SetLength(target.Position);
            }
        }

        private static void Report(Action<ProgressInfo> progress, ProgressInfo info, int n)
        {
            if (progress == null)
            {
                return;
            }
            info.IncreaseDoneSize(n);
            info.DoneThisTime = n;
            progress(info);
        }

        /// <summary>
        /// Reads the &lt;p&gt;KEY=VALUE&lt;/p&gt; lines of an answer. The value is what follows the first
        /// '='. The n-th repeat of a key is stored as KEY_n, and KEY_NUM holds the highest n.
        /// </summary>
        internal static Dictionary<string, string> ParseResults(string text)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text))
            {
                return map;
            }
            foreach (Match m in paragraph.Matches(text))
            {
                string line = m.Groups[1].Value;
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1);
                int count;
                if (seen.TryGetValue(key, out count))
                {
                    map[key + "_" + count] = value;
                    map[key + "_NUM"] = count.ToString();
                    seen[key] = count + 1;
                }
                else
                {
                    map[key] = value;
                    seen[key] = 1;
                }
            }
            return map;
        }

        private static HttpClient CreateHttpClient()
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            handler.UseCookies = false;
            HttpClient client = new HttpClient(handler);
            client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }

        private static TEx FindInner<TEx>(Exception ex) where TEx : Exception
        {
            for (; ex != null; ex = ex.InnerException)
            {
                if (ex is TEx)
                {
                    return (TEx)ex;
                }
            }
            return null;
        }

        private static string InnermostMessage(Exception ex)
        {
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex.Message;
        }

        /// <summary>
        /// The multipart/form-data body of an upload, as HttpBodyConstructor lays it out, with the
        /// progress reported as the file bytes are written.
        /// </summary>
        private class MultipartUploadContent : HttpContent
        {
            private readonly HttpBodyConstructor body;
            private readonly Action<ProgressInfo> progress;
            private readonly string name;
            private readonly CancellationToken token;

            public MultipartUploadContent(HttpBodyConstructor body, Action<ProgressInfo> progress, string name, CancellationToken token)
            {
                this.body = body;
                this.progress = progress;
                this.name = name;
                this.token = token;
                // the footer is "--<boundary>--\r\n"
                string footer = Encoding.UTF8.GetString(body.GetFilePostFooter());
                string boundary = footer.Substring(2, footer.Length - 6);
                Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] header = body.GetFilePostHeader();
                await stream.WriteAsync(header, 0, header.Length, token).ConfigureAwait(false);
                long total = 0;
                foreach (UploadFileInfo file in body.UploadFiles)
                {
                    total += file.FileContentCompressed ? file.UncompressedContentLength : file.FileStreamReader.Length;
                }
                ProgressInfo info = new ProgressInfo(total) { CurrObjName = name ?? body.UploadFiles[0].FileName };
                byte[] buffer = new byte[81920];
                foreach (UploadFileInfo file in body.UploadFiles)
                {
                    byte[] item = body.GetFilePostFileItem(file.FileName);
                    await stream.WriteAsync(item, 0, item.Length, token).ConfigureAwait(false);
                    Stream source = file.FileStreamReader;
                    if (source.CanSeek)
                    {
                        source.Seek(0, SeekOrigin.Begin);
                    }
                    int n;
                    long sent = 0, counted = 0;
                    while ((n = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, n, token).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        // a gzipped block counts as the file bytes it holds
                        sent += n;
                        long done = file.FileContentCompressed ? sent * file.UncompressedContentLength / source.Length : sent;
                        Report(progress, info, (int)(done - counted));
                        counted = done;
                    }
                    byte[] lineEnd = body.GetLineEnd();
                    await stream.WriteAsync(lineEnd, 0, lineEnd.Length, token).ConfigureAwait(false);
                }
                byte[] footer = body.GetFilePostFooter();
                await stream.WriteAsync(footer, 0, footer.Length, token).ConfigureAwait(false);
            }

            protected override bool TryComputeLength(out long length)
            {
                length = body.GetPostLength();
                return true;
            }
        }

        #endregion
    }
}
