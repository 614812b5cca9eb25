/*
 * Looks up a localized format string by key and fills in any arguments. With no arguments, or when
 * String.Format throws on a format that does not fit the arguments, the unformatted string is
 * returned.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using TALRORO.Common.Util;
using Localization;

namespace WebDAVProxyCore.Util
{
    public static class Localizer
    {
        public static String T(String key, params Object[] args)
        {
            String fmt = LocalizationService.Instance.GetString(key);
            if (args == null || args.Length == 0)
                return fmt;
            try
            {
                return String.Format(fmt, args);
            }
            catch
            {
                return fmt;
            }
        }
    }
}
