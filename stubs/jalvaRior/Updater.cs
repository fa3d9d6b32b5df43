// Stand-in for jalvaRio's updater, jalvaRior.exe, which is not among these sources: not part of
// jalvaRio. Given /update it copies the files that the service downloaded for its self-update
// (PathUtils.DownloadsFolder\SelfUpdate) into its own folder, and writes the outcome to
// selfUpdate.dat, which the service records at its next start: "True|False" when installed,
// "False|False" when a copy failed (no window to restart). It does not restart the service.
using System;
using System.IO;
using System.Reflection;
using jalvaRio.Data;

namespace jalvaRio.Stubs
{
    class Updater
    {
        // Started by the service as "<folder>\jalvaRior.exe", Mono runs it with the folder above
        // as the application base, so the updater's folder comes from its own file name.
        static readonly string OwnFolder = Path.GetDirectoryName(typeof(Updater).Assembly.Location.Replace('\\', Path.DirectorySeparatorChar));

        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var file = Path.Combine(OwnFolder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            return Update(args);
        }

        static int Update(string[] args)
        {
            if (args.Length != 1 || args[0] != "/update")
            {
                Console.WriteLine("Usage: jalvaRior.exe /update");
                return 2;
            }

            bool installed = true;
            try
            {
                // The service names each download "<DownloadsFolder>\SelfUpdate\<name>"; off
                // Windows those are file names in the parent folder, so files are found by prefix.
                var fullName = Path.GetFullPath(String.Format("{0}\\SelfUpdate\\x", PathUtils.DownloadsFolder));
                var prefix = fullName.Substring(0, fullName.Length - 1);

                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(fullName)))
                {
                    if (file.StartsWith(prefix))
                    {
                        File.Copy(file, Path.Combine(OwnFolder, file.Substring(prefix.Length)), true);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Self-update failed: {0}", ex.Message);
                installed = false;
            }

            File.WriteAllText(String.Format("{0}\\selfUpdate.dat", PathUtils.jalvaRioDataPath), String.Format("{0}|False", installed));
            return installed ? 0 : 1;
        }
    }
}
