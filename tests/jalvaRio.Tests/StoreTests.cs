/*
 * Tests the jalvaRioDb store through its public calls: operating mode, registered software, update
 * history, notifications, machine info and check times, plus the Formatter helpers. xUnit makes a
 * new StoreTests instance for each test, so the field initializer gives every test a store opened
 * on a freshly cleared data folder, and Dispose closes it afterwards.
 */
using System;
using System.Linq;
using jalvaRio.Data;
using jalvaRio.Data.Api;
using jalvaRio.Data.IPC;
using Xunit;

namespace jalvaRio.Tests
{
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// Id of the one entry a fresh store already lists, with serial 1 and
        /// PathUtils.jalvaRioVersion as its version.
        /// </summary>
        const string jalvaRioSoftwareId = "40425E6E-10A8-4FB6-89FB-0C516688EEF5";

        readonly jalvaRioDb m_Db = TestData.NewStore();

        public void Dispose()
        {
            m_Db.CloseDb();
        }

        [Fact]
        public void OperatingModeDefaultsToInstallAllAndRoundTrips()
        {
            // A new store reports InstallAll before any SetOperatingMode call; the loop then
            // writes each mode and reads it back.
            Assert.Equal(OperationMode.InstallAll, m_Db.GetOperatingMode());
            foreach (OperationMode mode in new[] { OperationMode.InstallManual, OperationMode.InstallSelected, OperationMode.InstallAll })
            {
                m_Db.SetOperatingMode(mode);
                Assert.Equal(mode, m_Db.GetOperatingMode());
            }
        }

        [Fact]
        public void RegisteredSoftwareIsListedSelectedAndRemoved()
        {
            m_Db.RegisterSoftware("app-1", "App", (int)SoftwareArch.Arch_x64, "1.2.0", "/opt/app");

            var all = m_Db.GetRegisteredSoftware();
            // The entry the store already holds comes first and the new registration second, with
            // serials 1 and 2.
            Assert.Equal(new[] { jalvaRioSoftwareId, "app-1" }, all.Select(s => s.Id));
            Assert.Equal(new[] { 1, 2 }, all.Select(s => s.Serial));

            var app = m_Db.GetRegisteredSoftware("app-1");
            // FormatedName joins name, architecture label and version: App, Arch_x64 and 1.2.0
            // give the string shown.
            Assert.Equal("App (64-bit) - version 1.2.0", app.FormatedName);
            Assert.Equal("/opt/app", app.InstallPath);
            // Newly registered software starts selected, and an unknown id gives null rather than
            // throwing.
            Assert.True(app.Selected);
            Assert.Null(m_Db.GetRegisteredSoftware("unknown"));

            m_Db.SetSoftwareSelected("app-1", false);
            Assert.False(m_Db.GetRegisteredSoftware("app-1").Selected);

            m_Db.RemoveSoftware("app-1");
            Assert.Null(m_Db.GetRegisteredSoftware("app-1"));
            Assert.Equal(PathUtils.jalvaRioVersion, m_Db.GetRegisteredSoftware(jalvaRioSoftwareId).Version);
        }

        [Fact]
        public void HistoryComesNewestFirst()
        {
            var day = new DateTime(2026, 3, 1, 10, 0, 0);
            // Entries go in oldest first, so reading them back reversed shows GetHistory returns
            // the newest InstallDate first.
            m_Db.AddHistory(new UpdateHistory { SoftwareId = "a", Name = "older", Description = "d", InstallDate = day, Result = "Success" });
            m_Db.AddHistory(new UpdateHistory { SoftwareId = "a", Name = "newer", Description = "d", InstallDate = day.AddDays(1), Result = "Failed" });

            var history = m_Db.GetHistory();
            Assert.Equal(new[] { "newer", "older" }, history.Select(h => h.Name));
            Assert.Equal(day.AddDays(1), history[0].InstallDate);
            Assert.Equal("Failed", history[0].Result);
        }

        [Fact]
        public void NotificationsAreSplitByTrayAndDeleted()
        {
            // The last constructor argument routes a notification: true puts it in
            // GetTrayNotifications, false in GetUINotifications, and neither shows up in the other
            // list.
            var tray = new Notification(NotificationType.Warning, "Tray", "for the tray", true);
            m_Db.AddNotification(tray);
            m_Db.AddNotification(new Notification(NotificationType.Error, "UI", "for the window", false));

            var trayList = m_Db.GetTrayNotifications();
            Assert.Equal(new[] { tray.Id }, trayList.Select(n => n.Id));
            Assert.Equal(NotificationType.Warning, trayList[0].Type);
            Assert.Equal(new[] { "UI" }, m_Db.GetUINotifications().Select(n => n.Title));

            m_Db.DeleteNotification(tray.Id);
            Assert.Empty(m_Db.GetTrayNotifications());
        }

        [Fact]
        public void MachineInfoAndTimesAreKept()
        {
            // On a store never written to, Machine is null and the last install time is
            // DateTime.MinValue.
            Assert.Null(m_Db.Machine);
            Assert.Equal(DateTime.MinValue, m_Db.GetLastInstallTime());

            m_Db.Machine = new Machine { machine_id = "m-1", machine_name = "box", client_version = "1.0", os_info = "os" };
            var machine = m_Db.Machine;
            Assert.Equal(new[] { "m-1", "box", "1.0", "os" }, new[] { machine.machine_id, machine.machine_name, machine.client_version, machine.os_info });

            var checkTime = new DateTime(2026, 5, 4, 3, 2, 1);
            m_Db.SetLastCheckTime(checkTime);
            Assert.Equal(checkTime, m_Db.GetLastCheckTime());
        }

        [Fact]
        public void FormatterGivesDaysAndUnits()
        {
            // DateTime.MinValue reads as Never; any other date ends with a day count, with "today"
            // for zero days and the singular for one.
            Assert.Equal("Never", Formatter.FormatDateWithDays(DateTime.MinValue));
            Assert.EndsWith("(today)", Formatter.FormatDateWithDays(DateTime.Now));
            Assert.EndsWith("(1 day ago)", Formatter.FormatDateWithDays(DateTime.Now.AddDays(-1)));
            Assert.EndsWith("(3 days ago)", Formatter.FormatDateWithDays(DateTime.Now.AddDays(-3)));

            // Sizes step by 1024, so 1536 bytes is 1.5 KB, and whole results such as 2 MB print
            // with no decimal part.
            Assert.Equal("512 B", Formatter.FormatSize(512));
            Assert.Equal("1.5 KB", Formatter.FormatSize(1536));
            Assert.Equal("2 MB", Formatter.FormatSize(2L * 1024 * 1024));
            Assert.Equal("3 GB", Formatter.FormatSize(3L * 1024 * 1024 * 1024));
        }
    }
}
