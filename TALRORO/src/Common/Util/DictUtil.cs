using System.Globalization;
using System.Resources;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Looks up the client's message texts (APIResources.resx); an unknown key comes back as itself.
    /// </summary>
    public static class DictUtil
    {
        private static readonly ResourceManager resources =
            new ResourceManager("TALRORO.Common.Util.APIResources", typeof(DictUtil).Assembly);

        public static string GetResource(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            string text = null;
            try
            {
                text = resources.GetString(key, CultureInfo.CurrentUICulture);
            }
            catch (MissingManifestResourceException)
            {
            }
            return text ?? key;
        }

        private static System.Collections.Generic.Dictionary<string, string> settings;

        /// <summary>
        /// The application setting of the key: "key=value" lines of AppSettings.txt in the cache root
        /// (WebDAVCacheDir); empty when not set.
        /// </summary>
        public static string GetValue(string key)
        {
            if (settings == null)
            {
                var loaded = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                string file = System.IO.Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "AppSettings.txt");
                if (System.IO.File.Exists(file))
                {
                    foreach (string line in System.IO.File.ReadAllLines(file))
                    {
                        int idx = line.IndexOf('=');
                        if (idx > 0)
                        {
                            loaded[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                        }
                    }
                }
                settings = loaded;
            }
            string value;
            return key != null && settings.TryGetValue(key, out value) ? value : string.Empty;
        }

        public static string GetValueWithDefault(string key, string defaultValue)
        {
            string value = GetValue(key);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
