using System;
using System.IO;
using jalvaRio.Data;
using Xunit;

// The store, the IPC server and PathUtils' cached data folder are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalvaRio.Tests
{
    static class TestData
    {
        public static readonly string ProgramData;

        // PathUtils reads ProgramData once per process, so it is set before any test touches it.
        static TestData()
        {
            // Off Windows the store's backslash paths are names beside ProgramData, so it gets a
            // folder of its own.
            ProgramData = Path.Combine(Path.GetTempPath(), "jalvaRioTests-" + Guid.NewGuid().ToString("N"), "ProgramData");
            Directory.CreateDirectory(ProgramData);
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
        }

        /// <summary>
        /// Removes the data folder, as on a machine where jalvaRio never ran. Off Windows its
        /// files stand beside ProgramData, so the folder that holds both is emptied.
        /// </summary>
        public static void ClearDataFolder()
        {
            Directory.Delete(Path.GetDirectoryName(ProgramData), true);
            Directory.CreateDirectory(ProgramData);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                System.Threading.Thread.Sleep(20);
            }
        }

        public static jalvaRioDb NewStore()
        {
            ClearDataFolder();
            var db = new jalvaRioDb();
            Assert.True(db.OpenDb());
            return db;
        }
    }
}
