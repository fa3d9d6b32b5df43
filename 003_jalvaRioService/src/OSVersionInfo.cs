using System;

namespace jalvaRio.Service
{
    static class OSVersionInfo
    {
        /// <summary>
        /// The OS name and version with its bitness, e.g. "Microsoft Windows NT 10.0.19045.0 64-bit".
        /// </summary>
        public static string FullVersionString
        {
            get
            {
                return String.Format("{0} {1}-bit", Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem ? 64 : 32);
            }
        }
    }
}
