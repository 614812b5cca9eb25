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
    }
}
