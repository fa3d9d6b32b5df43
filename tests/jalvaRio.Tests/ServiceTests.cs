using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using jalvaRio.Data;
using jalvaRio.Data.Api;
using jalvaRio.Data.IPC;
using jalvaRio.Service;
using Xunit;

namespace jalvaRio.Tests
{
    /// <summary>
    /// The service as the service manager starts it, driven through jalvaRioControl, the type WCF
    /// hands each IPC call to, against the stand-in update server.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        const string ImimikId = "A7A3EB64-0DA3-4E6D-B7AE-127236521F6E";
        /// <summary>
        /// Updates under this id are treated by the service as its own self-update.
        /// </summary>
        const string jalvaRioId = "40425E6E-10A8-4FB6-89FB-0C516688EEF5";

        readonly TestServer m_Server = new TestServer();
        readonly jalvaRioControl m_Control = new jalvaRioControl();
        jalvaRioService m_Service;
        /// <summary>
        /// Opens the same store the service writes to, so the tests can check its records.
        /// </summary>
        readonly jalvaRioDb m_Db = new jalvaRioDb();
        readonly string m_InstallPath;

        // The updater copies the self-update's file into its own folder, the one the service runs from.
        static readonly string SelfUpdateCopy = Path.Combine(Path.GetDirectoryName(typeof(jalvaRioService).Assembly.Location), "selfupdate-test.txt");

        public ServiceTests()
        {
            // Must run before OpenDb and RegisterSoftware, because starting clears the data
            // folder.
            m_Service = StartOnNewMachine();
            m_Db.OpenDb();
            m_InstallPath = Path.Combine(m_Server.Folder, "Imimik");
            Directory.CreateDirectory(m_InstallPath);
            m_Control.RegisterSoftware(ImimikId, "Imimik", (int)SoftwareArch.Arch_x86, "1.0.0.0", m_InstallPath);
            m_Server.AddSoftware(ImimikId, "2.0.0.0");
        }

        public void Dispose()
        {
            m_Db.CloseDb();
            m_Service.StopService();
            m_Server.Dispose();
        }

        /// <summary>
        /// Starts the service on an empty data folder and waits until it has registered the machine.
        /// </summary>
        static jalvaRioService StartOnNewMachine()
        {
            TestData.ClearDataFolder();
            var service = new jalvaRioService();
            service.StartService();
            // The registration log appears only once the machine is known to the server, which
            // later checks rely on.
            TestData.WaitUntil(() => File.Exists(DataFile("registration.log")));
            return service;
        }

        /// <summary>
        /// Asks for an update run and waits for its end; gives the states seen on the way.
        /// </summary>
        List<ProcessState> CheckForUpdates()
        {
            var states = new List<ProcessState>();
            m_Control.CheckForUpdates();
            TestData.WaitUntil(() =>
            {
                var state = m_Control.GetProcessState().State;
                // Only changes are kept, so a state shorter than one poll can be missed.
                if (states.LastOrDefault() != state)
                {
                    states.Add(state);
                }
                // The service starts Idle, so waiting for Idle alone would end at once;
                // CheckingUpdates shows that the run has begun.
                return state == ProcessState.Idle && states.Contains(ProcessState.CheckingUpdates);
            });
            return states;
        }

        ProcessStatus WaitForState(ProcessState state)
        {
            TestData.WaitUntil(() => m_Control.GetProcessState().State == state);
            return m_Control.GetProcessState();
        }

        /// <summary>
        /// Stops the service and starts it again on the same data, as after the updater ran.
        /// </summary>
        void Restart()
        {
            // Unlike StartOnNewMachine, this keeps the data folder, so files left by the updater
            // are read at start.
            m_Service.StopService();
            m_Service = new jalvaRioService();
            m_Service.StartService();
        }

        SoftwareUpdate AddSelfUpdate()
        {
            m_Server.AddSoftware(jalvaRioId, "9.0.0.0");
            var update = m_Server.AddUpdate(jalvaRioId, "9.0.0.0");
            m_Server.AddFile(update, "selfupdate-test.txt", "new jalvaRio");
            return update;
        }

        static string DataFile(string name)
        {
            // Joined with a backslash as the service's own paths are, so the test looks where the
            // service writes.
            return String.Format("{0}\\{1}", PathUtils.jalvaRioDataPath, name);
        }

        string Installed(string name)
        {
            return String.Format("{0}\\{1}", m_InstallPath, name);
        }

        [Fact]
        public void UpdateRunInstallsRecordsAndReports()
        {
            var update = m_Server.AddUpdate(ImimikId, "2.0.0.0");
            m_Server.AddFile(update, "imimik.txt", "new imimik");
            // Registered as x86, so this 64-bit file must not be installed.
            m_Server.AddFile(update, "imimik64.txt", "64-bit only", is64Bit: true);

            var states = CheckForUpdates();

            Assert.Equal(ProcessState.CheckingUpdates, states.First(s => s != ProcessState.None));
            Assert.Equal("new imimik", File.ReadAllText(Installed("imimik.txt")));
            Assert.False(File.Exists(Installed("imimik64.txt")));
            var history = m_Db.GetHistory().Single();
            Assert.Equal(new[] { ImimikId, "Update 2.0.0.0", "Success" }, new[] { history.SoftwareId, history.Name, history.Result });
            Assert.Equal("2.0.0.0", m_Db.GetRegisteredSoftware(ImimikId).Version);
            Assert.NotEqual(DateTime.MinValue, m_Db.GetLastCheckTime());
            Assert.NotEqual(DateTime.MinValue, m_Db.GetLastInstallTime());
            var report = m_Server.Server.Reports.Single();
            Assert.Equal(new[] { update.update_id, m_Db.MachineId, "Success" }, new[] { report.update_id, report.machine_id, report.result });
            Assert.True(m_Server.Server.Machines.ContainsKey(m_Db.MachineId));

            m_Control.RemoveSoftware(ImimikId);
            Assert.Null(m_Db.GetRegisteredSoftware(ImimikId));
        }

        [Fact]
        public void NoUpdateOrUnselectedSoftwareEndsWithNoUpdateFound()
        {
            CheckForUpdates();
            var status = m_Control.GetProcessState();
            Assert.True(status.ShowMessage);
            Assert.Equal("No update found", status.Message);

            m_Server.AddFile(m_Server.AddUpdate(ImimikId, "0.9.0.0"), "imimik.txt", "older imimik");
            CheckForUpdates();
            Assert.Equal("No update found", m_Control.GetProcessState().Message);
            Assert.False(File.Exists(Installed("imimik.txt")));

            m_Server.AddFile(m_Server.AddUpdate(ImimikId, "2.0.0.0"), "imimik.txt", "new imimik");
            // A deselected software is skipped even when a newer update exists.
            m_Db.SetSoftwareSelected(ImimikId, false);
            CheckForUpdates();
            Assert.Equal("No update found", m_Control.GetProcessState().Message);
            Assert.False(File.Exists(Installed("imimik.txt")));
        }

        [Fact]
        public void MissingFileOnTheServerInstallsNothing()
        {
            var update = m_Server.AddUpdate(ImimikId, "2.0.0.0");
            m_Server.AddFile(update, "imimik.txt", "new imimik");
            // One missing file stops the whole update: nothing is installed, and nothing is
            // recorded.
            m_Server.AddFile(update, "lost.txt", "not on the server", stored: false);

            CheckForUpdates();

            Assert.StartsWith("Could not download any updates", m_Control.GetProcessState().Message);
            Assert.False(File.Exists(Installed("imimik.txt")));
            Assert.Empty(m_Db.GetHistory());
        }

        [Fact]
        public void FailedCopyRollsBackTheInstall()
        {
            var update = m_Server.AddUpdate(ImimikId, "2.0.0.0");
            m_Server.AddFile(update, "imimik.txt", "new imimik");
            m_Server.AddFile(update, "blocked.txt", "can't be copied");
            File.WriteAllText(Installed("imimik.txt"), "old imimik");
            // A link into a folder that does not exist: no file can be written through it.
            System.Diagnostics.Process.Start("ln", String.Format("-s /nonexistent/blocked.txt \"{0}\"", Installed("blocked.txt"))).WaitForExit();

            CheckForUpdates();

            Assert.Equal("old imimik", File.ReadAllText(Installed("imimik.txt")));
            Assert.Equal("Failed", m_Db.GetHistory().Single().Result);
            Assert.Equal("1.0.0.0", m_Db.GetRegisteredSoftware(ImimikId).Version);
            // A failed install is recorded in history but not reported to the server.
            Assert.Empty(m_Server.Server.Reports);
        }

        [Fact]
        public void SelfUpdateRunsTheUpdaterAndIsRecordedAtNextStart()
        {
            var update = AddSelfUpdate();

            CheckForUpdates();
            // The updater writes selfUpdate.dat last, so its presence means the updater has
            // finished.
            TestData.WaitUntil(() => File.Exists(DataFile("selfUpdate.dat")));

            // The lines are the version, the history name, the update id, and the description.
            Assert.Equal(new[] { "9.0.0.0", "Update 9.0.0.0", update.update_id, "Version 9.0.0.0" }, File.ReadAllLines(DataFile("selfUpdate.dbd")));
            Assert.Equal("True|False", File.ReadAllText(DataFile("selfUpdate.dat")));
            Assert.Equal("new jalvaRio", File.ReadAllText(SelfUpdateCopy));
            // The copy sits beside the service's assembly, outside the data folder cleared for
            // each test, so it is removed here.
            File.Delete(SelfUpdateCopy);

            Restart();
            // The install is recorded and reported only at the next start, not during the run.
            TestData.WaitUntil(() => m_Server.Server.Reports.Count == 1);

            var history = m_Db.GetHistory().Single();
            Assert.Equal(new[] { jalvaRioId, "Update 9.0.0.0", "Success" }, new[] { history.SoftwareId, history.Name, history.Result });
            Assert.Equal("9.0.0.0", m_Db.GetRegisteredSoftware(jalvaRioId).Version);
            Assert.NotEqual(DateTime.MinValue, m_Db.GetLastInstallTime());
            var report = m_Server.Server.Reports.Single();
            Assert.Equal(new[] { update.update_id, m_Db.MachineId, "Success" }, new[] { report.update_id, report.machine_id, report.result });
            // Both files are removed once read, so the outcome is not recorded twice.
            Assert.False(File.Exists(DataFile("selfUpdate.dat")) || File.Exists(DataFile("selfUpdate.dbd")));
        }

        [Fact]
        public void FailedSelfUpdateIsRecordedAtNextStart()
        {
            File.WriteAllLines(DataFile("selfUpdate.dbd"), new[] { "9.0.0.0", "Update 9.0.0.0", "upd-9", "Version 9.0.0.0" });
            // "False|False" is the text written after a failed copy.
            File.WriteAllText(DataFile("selfUpdate.dat"), "False|False");

            Restart();
            TestData.WaitUntil(() => m_Server.Server.Reports.Count == 1);

            Assert.Equal("Failed", m_Db.GetHistory().Single().Result);
            Assert.Equal("Failed", m_Server.Server.Reports.Single().result);
            // The registered version stays at the running one.
            Assert.Equal(PathUtils.jalvaRioVersion, m_Db.GetRegisteredSoftware(jalvaRioId).Version);
        }

        [Fact]
        public void SelfUpdateWaitsForTheConnectedWindow()
        {
            AddSelfUpdate();
            // With a window connected, the self-update waits for the user's permission.
            m_Control.UIConnected();

            m_Control.CheckForUpdates();
            WaitForState(ProcessState.WaitingAuthorizeSelfUpdate);
            m_Control.AllowSelfUpdate(false);
            var status = WaitForState(ProcessState.Idle);
            Assert.True(status.ShowMessage);
            Assert.StartsWith("You rejected updating jalvaRio", status.Message);

            m_Control.CheckForUpdates();
            WaitForState(ProcessState.WaitingAuthorizeSelfUpdate);
            // While waiting for permission, the updater has not been started.
            Assert.False(File.Exists(DataFile("selfUpdate.dat")));
            m_Control.AllowSelfUpdate(true);
            TestData.WaitUntil(() => File.Exists(DataFile("selfUpdate.dat")));
            // Removed because it sits outside the data folder that each test clears.
            File.Delete(SelfUpdateCopy);
        }
    }
}
