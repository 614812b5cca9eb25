/*
 * Supplies static client settings: OS and runtime version strings that are computed on first read
 * and cached in static fields, plus credentials that outside code can set but only this assembly
 * can read.
 */
using TALRORO.Common.APIUtil;
using System;

namespace TALRORO.APILibrary
{
    public class APIConfig : APIConfigBase
    {
        private static string xOS;
        /// <summary>
        /// Hides the base XOS; assigning null or an empty string makes the next read recompute the
        /// value from Environment.OSVersion.Platform.
        /// </summary>
        public new static string XOS
        {
            get
            {
                if (string.IsNullOrEmpty(xOS))
                {
                    xOS = Environment.OSVersion.Platform.ToString();
                }

                return xOS;
            }
            set
            {
                xOS = value;
            }
        }

        private static string xDotNetVersion;
        public static string XDotNetVersion
        {
            get
            {
                if (string.IsNullOrEmpty(xDotNetVersion))
                {
                    xDotNetVersion = Environment.Version.ToString();
                }

                return xDotNetVersion;
            }
            set
            {
                xDotNetVersion = value;
            }
        }

        public static string UserName { internal get; set; }

        public static string UserPassword { internal get; set; }
    }
}
