using System;
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Command
{
    /// <summary>
    /// A request seen for a path: when it last came and how often.
    /// </summary>
    public class Request
    {
        public string Path { get; set; }

        public DateTime LastRequest { get; internal set; }

        public int ReqTimes { get; set; }
    }

    /// <summary>
    /// Remembers the requests per path (case-insensitive), for the handlers that react to repeated requests.
    /// </summary>
    public static class RequestManager
    {
        private static readonly ConcurrentDictionary<string, Request> requests = new ConcurrentDictionary<string, Request>(StringComparer.OrdinalIgnoreCase);

        public static Request LoadRequest(string name)
        {
            Request r;
            return requests.TryGetValue(name ?? "", out r) ? r : null;
        }

        public static void LogRequest(string name)
        {
            Request r = requests.GetOrAdd(name ?? "", key => new Request { Path = key });
            r.LastRequest = DateTime.Now;
        }

        public static void ClearAllForLogoff()
        {
            requests.Clear();
        }
    }
}
