using System;
using Microsoft.Win32;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Reads values of the Windows registry; a missing key or value, or a system without one, gives null.
    /// </summary>
    public class RegistryHelper
    {
        public string GetStringValue(RegistryKey root, string subKey, string valueName)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    object value = key == null ? null : key.GetValue(valueName);
                    return value == null ? null : value.ToString();
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("RegistryHelper " + subKey + "\\" + valueName + ": " + ex.Message);
                return null;
            }
        }
    }
}
