using System.Diagnostics;

namespace TALRORO
{
    /// <summary>
    /// Opens a web page in the user's default browser.
    /// </summary>
    public static class BrowserUtil
    {
        public static void DTAOpenUrl(string url)
        {
            using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
            {
            }
        }
    }
}
