using System;
using TALRORO.APILibrary.API;

namespace TALRORO.Common
{
    /// <summary>
    /// The client's global state: the API server address, the logged-on customer and session,
    /// and the handlers the API calls raise.
    /// </summary>
    public class WellaNoSystem
    {
        /// <summary>
        /// Environment variable that sets UrlBase, e.g. http://127.0.0.1:8080 for a local server.
        /// </summary>
        public const string UrlBaseEnvironmentVariable = "TALRORO_URLBASE";

        /// <summary>
        /// The address the client code names when nothing else is set.
        /// </summary>
        public const string DefaultUrlBase = "https://www.wellano.com";

        private static readonly WellaNoSystem instance = new WellaNoSystem();

        public static WellaNoSystem Instance
        {
            get { return instance; }
        }

        private string urlBase;

        /// <summary>
        /// Scheme and host (and port) of the API server, without a trailing slash. Read from
        /// TALRORO_URLBASE on first use unless set before.
        /// </summary>
        public string UrlBase
        {
            get
            {
                if (string.IsNullOrEmpty(urlBase))
                {
                    string fromEnv = Environment.GetEnvironmentVariable(UrlBaseEnvironmentVariable);
                    urlBase = (string.IsNullOrEmpty(fromEnv) ? DefaultUrlBase : fromEnv).TrimEnd('/');
                }
                return urlBase;
            }
            set
            {
                urlBase = value == null ? null : value.TrimEnd('/');
            }
        }

        private string host;

        /// <summary>
        /// Host of the web application (without scheme); the host of UrlBase until the server names another.
        /// </summary>
        public string Host
        {
            get
            {
                if (string.IsNullOrEmpty(host))
                {
                    Uri uri;
                    if (Uri.TryCreate(UrlBase, UriKind.Absolute, out uri))
                    {
                        return uri.Authority;
                    }
                }
                return host;
            }
            set { host = value; }
        }

        public ICustomers Customer { get; set; }

        public string SessionID { get; set; }

        public string username { get; set; }

        public string password { get; set; }

        private string deviceName;

        public string DeviceName
        {
            get { return string.IsNullOrEmpty(deviceName) ? Environment.MachineName : deviceName; }
            set { deviceName = value; }
        }

        public string EmailAddress
        {
            get { return Customer != null ? Customer.EmailAddress : string.Empty; }
        }

        public bool NeedAuthentication { get; set; }

        /// <summary>
        /// Set while the service stops; long-running loops end when it is true.
        /// </summary>
        public bool IsShuttingDown { get; set; }

        public string RelayServer { get; set; }

        public bool enableWebRTC { get; set; }

        /// <summary>
        /// Raised after a logon with the new customer and session ID.
        /// </summary>
        public Action<ICustomers, string> UpdateCustomSessionHandler;

        /// <summary>
        /// Raised when the server asks for a password change at logon: (user, password, status).
        /// </summary>
        public Action<string, string, string> changePasswordHandler;

        /// <summary>
        /// Wraps a page URL in the server's auto-logon page, so a browser opens it logged on.
        /// </summary>
        public string GetAutoLogonUrl(string url)
        {
            return new API_AutoLogon().GeAutoLogonURL(url);
        }
    }
}
