using System;
using DataContract.Command;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Http;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
    /// <summary>
    /// Base of the WebDAV verb handlers: holds the request, the response and the storage provider of the
    /// request's user, and the helpers the handlers share (full URLs, the LastModified cookie, notifications).
    /// </summary>
    public abstract class CommandHandlerBase
    {
        public const string LastModifiedCookie = "LastModified";

        protected HttpRequest _request;
        protected HttpResponse _response;
        protected IStorageProvider storageProvider;

        protected abstract void Process();

        /// <summary>
        /// Runs the handler on one request: finds the request's user, builds its storage provider and
        /// calls Process.
        /// </summary>
        public void Execute(HttpRequest request, HttpResponse response)
        {
            _request = request;
            _response = response;
            storageProvider = CreateStorageProvider(request);
            Process();
        }

        /// <summary>
        /// The customer is the one the request's token or secure code names; otherwise the one logged on
        /// for the Windows SSID that the request's host names (127.<ssid>.x.x). The cloud root is the secure code's root path, if any.
        /// </summary>
        public static IStorageProvider CreateStorageProvider(HttpRequest request)
        {
            ConstructDataSet ds = request.ParseSSIDFromHost(request.SrcHost ?? "");
            long custID = request.ReqUserID;
            if (custID <= 0 && ds != null)
            {
                if (string.IsNullOrEmpty(ds.sessionID) && ds.IsNameOrPasswordExist)
                {
                    ds.login();
                }
                custID = ds.customerID;
                request.ReqUserID = custID;
            }

            string rootPath = "";
            SecurityToken st = null;
            if (!string.IsNullOrEmpty(request.SecureCode) && SecurityToken.CheckSecureCode(request.SecureCode, ref st) && st != null)
            {
                rootPath = st.RootPath ?? "";
            }
            return new CloudStorageProvider(custID, rootPath, request.WindowsSSID);
        }

        /// <summary>
        /// Absolute URL of a path on this server, as the client addressed it.
        /// </summary>
        public string GetFullPath(string path)
        {
            string host = string.IsNullOrEmpty(_request.SrcHost) ? "localhost" : _request.SrcHost;
            if (string.IsNullOrEmpty(path))
            {
                path = "/";
            }
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            return "http://" + host + path;
        }

        /// <summary>
        /// Sets the LastModified cookie (the cloud time the client got the file with) for the path;
        /// LOCK and MOVE compare it with the cloud time later.
        /// </summary>
        public void AddLastModifiedHeader(DateTime modifyTime, string path)
        {
            string value = StringUtil.DateToUTCStringFull(modifyTime);
            _response.AddHeader("Set-Cookie", LastModifiedCookie + "=" + value + "; path=" + Utility.EncodingURLPath(path));
        }

        public void RemoveLastModifiedHeader(string path)
        {
            _response.AddHeader("Set-Cookie", LastModifiedCookie + "=; path=" + Utility.EncodingURLPath(path) + "; expires=Thu, 01 Jan 1970 00:00:00 GMT");
        }

        /// <summary>
        /// Answers 423 when a live lock, whose token the request's If header does not carry, keeps this
        /// request from changing the path. True when it answered; false when the request may go ahead.
        /// </summary>
        protected bool OutputIfLocked(string path)
        {
            LockInfo li = storageProvider.GetLock(path, false);
            if (li == null || li.IsExpired)
            {
                return false;
            }
            string ifHeader;
            if (_request.Headers.TryGetValue("If", out ifHeader) && !string.IsNullOrEmpty(li.LockToken)
                && ifHeader.IndexOf(li.LockToken, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            _response.HttpStatusCode = 423;
            _response.HttpStatusDescription = "Locked-" + li.LockOwner;
            _response.AddHeader("Content-Length", "0");
            _response.OutputHeader("");
            return true;
        }

        /// <summary>
        /// "&lt;opaquelocktoken:x&gt;", "(&lt;urn:uuid:x&gt;)" and the like as the bare token x.
        /// </summary>
        public static string ParseLockToken(string header)
        {
            string token = (header ?? "").Trim().Trim('(', ')', '<', '>').Trim();
            foreach (string prefix in new string[] { "opaquelocktoken:", "urn:", "uuid:" })
            {
                if (token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    token = token.Substring(prefix.Length);
                }
            }
            return token.Trim('<', '>');
        }

        /// <summary>
        /// The Destination header as a path on this server.
        /// </summary>
        protected string GetDestinationPath()
        {
            string destination;
            if (!_request.Headers.TryGetValue("Destination", out destination) || string.IsNullOrEmpty(destination))
            {
                return null;
            }
            if (destination.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                destination = new Uri(destination).AbsolutePath;
            }
            return Uri.UnescapeDataString(destination).Trim();
        }

        protected bool GetOverwrite()
        {
            string overwrite;
            return !_request.Headers.TryGetValue("Overwrite", out overwrite) || string.Compare(overwrite.Trim(), "F", true) != 0;
        }

        public void SendNotification(TransferAction action, double precentage, string message)
        {
            NotifyManager.Instance.SendNotification(action, precentage, Utility.GetGUIDString(), _request.RequestPath, message, _request.WindowsSSID);
        }
    }
}
