using System;
using System.IO;
using System.Reflection;

namespace SEShared
{
    /// <summary>
    /// Explorer loads overlay icons from a file: copies an icon embedded in the handler's assembly
    /// to the temp folder (once, or again when it changed) and returns that file's full path.
    /// </summary>
    public static class EmbeddedIconResourceHelper
    {
        public static string EnsureIconFile(string manifestResourceName, string tempFileName, Assembly assembly)
        {
            string iconPath = Path.Combine(Path.GetTempPath(), tempFileName);
            using (Stream resource = assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (resource == null)
                {
                    throw new FileNotFoundException("Embedded icon not found: " + manifestResourceName);
                }
                byte[] bytes = new byte[resource.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    read += resource.Read(bytes, read, bytes.Length - read);
                }
                if (!File.Exists(iconPath) || new FileInfo(iconPath).Length != bytes.Length)
                {
                    string tempPath = iconPath + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(tempPath, bytes);
                    if (File.Exists(iconPath))
                    {
                        File.Delete(iconPath);
                    }
                    File.Move(tempPath, iconPath);
                }
            }
            return Path.GetFullPath(iconPath);
        }
    }
}
