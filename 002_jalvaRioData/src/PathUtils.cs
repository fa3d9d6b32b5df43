/*
 * Builds the file-system paths the application uses for its data. A shell special folder is asked
 * for once through shell32 and cached. The data folder, downloads folder, database file and update
 * log are built beneath it with backslash separators. The install path and version come from the
 * executing assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace jalvaRio.Data
{
    public class PathUtils
    {
        /// <summary>
        /// Stays null until DataPath is first read. There is no locking, so two first calls at the
        /// same time may each ask the shell.
        /// </summary>
        private static string _DataFolder = null;

        public static string DataPath
        {
            get
            {
                if (_DataFolder == null)
                {
                    StringBuilder sb = new StringBuilder(255);
                    // Passing false asks the shell not to create the folder, and the returned
                    // boolean is not read.
                    SHGetSpecialFolderPath(IntPtr.Zero, sb, 0x0023, false);

                    _DataFolder = sb.ToString();
                }

                return _DataFolder;
            }
        }

        public static string jalvaRioInstallPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        public static string jalvaRioVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public static string jalvaRioDataPath
        {
            get
            {
                // For example, a DataPath of "C:\X" gives "C:\X\Telmetra\jalvaRio".
                return String.Format("{0}\\Telmetra\\jalvaRio", DataPath);
            }
        }

        public static string DownloadsFolder
        {
            get
            {
                return String.Format("{0}\\Downloads", jalvaRioDataPath);
            }
        }

        public static string jalvaRioDbFile
        {
            get
            {
                return String.Format("{0}\\jalvaRio.db", jalvaRioDataPath);
            }
        }

        public static string UpdateLogFileName
        {
            get
            {
                return $"{jalvaRioDataPath}\\update.log";
            }
        }

        /// <summary>
        /// The native call writes the folder path into the StringBuilder the caller passes in.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(
            IntPtr hwndOwner,
            [Out] StringBuilder lpszPath,
            int nFolder,
            bool fCreate);
    }
}
