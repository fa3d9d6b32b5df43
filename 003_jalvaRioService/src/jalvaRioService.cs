/*
 * Runs a background updater that keeps a local database of registered software and a machine
 * registration with an update server, and installs newer versions it finds. ServiceThread opens
 * the database, starts the IPC server, registers the machine and checks the result of any earlier
 * self update. It then waits on two events: a stop request or a UI command, or a ten-minute
 * timeout. A check, whether asked for by the UI or due on the timeout, starts one update task that
 * fetches update lists, downloads files, then installs them. Progress and errors go into one
 * shared ProcessStatus object that the UI reads through GetProcessState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using jalvaRio.Data;
using jalvaRio.Data.Api;
using jalvaRio.Data.IPC;
using jalvaRio.Txn;

namespace jalvaRio.Service
{
    /// <summary>
    /// Implements IControl, the calls the IPC server forwards from the UI. UI calls only set fields
    /// and signal events, and the service loop or the update task acts on them later.
    /// </summary>
    class jalvaRioService : IControl
    {
        /// <summary>
        /// Identifier compared with software_id to pick out the updater's own package, which is
        /// installed by a separate updater process and not by copying files.
        /// </summary>
        const string jalvaRioSoftwareId = "40425E6E-10A8-4FB6-89FB-0C516688EEF5";
        /// <summary>
        /// Identifier compared with software_id to pick out the package handled by UpdateImimik.
        /// </summary>
        const string ImimikSoftwareId = "A7A3EB64-0DA3-4E6D-B7AE-127236521F6E";

        /// <summary>
        /// Index 0 is the stop signal and index 1 the UI-command signal. WaitAny in ServiceThread
        /// returns the lowest signalled index, so a stop wins over a pending command.
        /// </summary>
        AutoResetEvent[] m_WaitHandles = new AutoResetEvent[2];
        Server m_IpcServer;
        /// <summary>
        /// Released by AllowSelfUpdate while LaunchSelfUpdate blocks waiting for the user's answer.
        /// </summary>
        AutoResetEvent m_ManualAuthEvent;
        OperationMode m_OperationMode;
        jalvaRioDb m_TheDb;
        UICommand m_UiCommand;
        UpdateClient m_UpdateClient;
        Downloader m_Downloader;
        List<Software> m_UpdatesList;
        Task m_ServiceTask;
        Task m_UpdateTask;

        /// <summary>
        /// True when the current run came from a UI CheckForUpdates and false for a timed run;
        /// LaunchSelfUpdate asks the user for permission only when this is true.
        /// </summary>
        bool m_RunningManualUpdate;
        bool m_ManualSelfUpdateAllowed;
        bool m_UIConnected;
        /// <summary>
        /// One instance, created in the constructor, that the update task writes and
        /// GetProcessState hands out, so the UI sees its changes as they happen.
        /// </summary>
        ProcessStatus m_ProcessStatus;
        /// <summary>
        /// Sum of the expected sizes of every file in m_UpdatesList; m_SizeDownloaded is reset to
        /// zero before each run and grows with each progress callback.
        /// </summary>
        long m_TotalDownloadSize;
        long m_SizeDownloaded;
        /// <summary>
        /// Null until CheckRegisteration has read or created a registration. Server reports and
        /// update queries send this value.
        /// </summary>
        string m_MachineId;
        CancellationTokenSource m_TokenSource = new CancellationTokenSource();

        /// <summary>
        /// Starts ServiceThread at most once. Later calls return early while m_ServiceTask is set,
        /// but the data folder is still created first if missing.
        /// </summary>
        public void StartService()
        {
            // Create the jalvaRio data folder in program data
            if (!Directory.Exists(PathUtils.jalvaRioDataPath))
            {
                Directory.CreateDirectory(PathUtils.jalvaRioDataPath);
            }

            if (m_ServiceTask != null)
            {
                // Service already running
                return;
            }
            var cancellation = m_TokenSource.Token;

            // Start the service processing task
            this.m_ServiceTask = Task.Factory.StartNew(async () =>
            {
                await ServiceThread(cancellation);
            }, cancellation, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        public void StopService()
        {
            // Signalling index 0 makes WaitAny return 0, which ends the loop in ServiceThread; the
            // token is cancelled as well, and Wait then blocks until that shutdown completes.
            this.m_WaitHandles[0].Set();
            m_TokenSource.Cancel();
            this.m_ServiceTask.Wait();
        }

        /// <summary>
        /// Runs RunUpdateProcess on a long-running task. The field is cleared only at the end of
        /// the lambda, so a check requested while one is running is ignored.
        /// </summary>
        public void StartUpdateThread()
        {
            // only start a new update task if one doesn't already exist
            if (this.m_UpdateTask != null)
            {
                return;
            }

            this.m_UpdateTask = Task.Factory.StartNew(async () =>
            {
                try
                {
                    await this.RunUpdateProcess();

                    m_ProcessStatus.State = ProcessState.Idle;
                }
                catch (GoodException)
                {
                    m_ProcessStatus.State = ProcessState.Idle;
                }
                catch (Exception e)
                {
                    // Any other failure is shown to the UI as "Error: " plus the exception message
                    // before the state goes back to Idle.
                    m_ProcessStatus.Message = String.Format("Error: {0}", e.Message);
                    m_ProcessStatus.ShowMessage = true;
                    m_ProcessStatus.State = ProcessState.Idle;
                }

                // Cleared on every path so the next timeout or UI request can start a new task.
                this.m_UpdateTask = null;
            }, TaskCreationOptions.LongRunning);
        }

        public jalvaRioService()
        {
            m_WaitHandles[0] = new AutoResetEvent(false);
            m_WaitHandles[1] = new AutoResetEvent(false);
            m_ManualAuthEvent = new AutoResetEvent(false);
            m_TheDb = new jalvaRioDb();
            m_IpcServer = new Server(this);
            m_UpdateClient = new UpdateClient();
            m_Downloader = new Downloader();
            m_ProcessStatus = new ProcessStatus();

            m_UiCommand = UICommand.None;

            // Every progress event from the downloader feeds the running total and the status
            // message.
            m_Downloader.OnDownloadProgress += m_Downloader_OnDownloadProgress;
        }
        /// <summary>
        /// Finishes a self update started by LaunchSelfUpdate. The updater process leaves
        /// selfUpdate.dat with a result like "True|True|2" (success, UI was running, session id).
        /// selfUpdate.dbd holds the version, update name, update id and description lines. Nothing
        /// happens unless both files exist.
        /// </summary>
        async Task DoInitCheck()
        {
            // Check the result of a previous self update, if any
            var datFile = String.Format(@"{0}\selfUpdate.dat", PathUtils.jalvaRioDataPath);
            var dbdFile = String.Format(@"{0}\selfUpdate.dbd", PathUtils.jalvaRioDataPath);

            if (!File.Exists(datFile) || !File.Exists(dbdFile))
            {
                return;
            }

            try
            {
                var result = File.ReadAllText(datFile);
                // Both files are deleted right after reading, before any parsing, so a bad or
                // partial pair is not processed again at the next start.
                File.Delete(datFile);
                var lines = File.ReadAllLines(dbdFile);
                File.Delete(dbdFile);

                // The first three lines are the version, name and update id; without at least one
                // description line after them the result is dropped, though the files are already
                // gone.
                if (lines.Length < 4)
                {
                    return;
                }

                var desc = new StringBuilder();
                // Every line from index 3 on is joined back into the description, so a description
                // with several lines comes through intact.
                for (int i = 3; i < lines.Length; i++)
                {
                    desc.AppendLine(lines[i]);
                }

                var parts = result.Split(new char[] { '|' });

                var hist = new UpdateHistory();
                hist.SoftwareId = jalvaRioSoftwareId;
                hist.Description = desc.ToString();
                hist.InstallDate = DateTime.Now;
                hist.Name = lines[1];

                // Only the exact strings "True" and "False" record history; any other first field
                // records nothing but can still restart the UI below.
                if (parts[0] == "True")
                {
                    hist.Result = "Success";
                    // On success, the version from the first .dbd line goes into the registry
                    // entry and the database, so the next IsUpdateNewer check compares against it.
                    UpdateCPSoftwareVersion(jalvaRioSoftwareId, lines[0]);
                    m_TheDb.UpdateSoftwareVersion(jalvaRioSoftwareId, lines[0]);
                    m_TheDb.AddHistory(hist);
                    m_TheDb.SetLastInstallTime(hist.InstallDate);

                    // lines[2] is the update id written by LaunchSelfUpdate, reported with the
                    // machine id from CheckRegisteration, which ServiceThread runs before this
                    // method.
                    await m_UpdateClient.ReportUpdateInstalledAsync(lines[2], m_MachineId, "Success");
                }
                else if (parts[0] == "False")
                {
                    hist.Result = "Failed";
                    m_TheDb.AddHistory(hist);

                    await m_UpdateClient.ReportUpdateInstalledAsync(lines[2], m_MachineId, "Failed");
                }

                // restart the UI in the session it was running in
                if (parts.Length > 2 && parts[1] == "True")
                {
                    var exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    exePath = String.Format(@"{0}\jalvaRio.exe", exePath);
                    var sessionId = Convert.ToInt32(parts[2]);
                    TrayHelper.StartAppInSession(sessionId, exePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds sizeDone to the running total on each call; totalSize and percentProg are not used,
        /// and the total shown comes from m_TotalDownloadSize.
        /// </summary>
        void m_Downloader_OnDownloadProgress(long? totalSize, long sizeDone, int percentProg)
        {
            m_SizeDownloaded += sizeDone;
            m_ProcessStatus.Message = string.Format("Downloaded {0} of {1}", Formatter.FormatSize(m_SizeDownloaded), Formatter.FormatSize(m_TotalDownloadSize));
        }

        /// <summary>
        /// Udate the version info for CP software
        /// </summary>
        void UpdateCPSoftwareVersion(string id, string version)
        {
            var keyBase = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{";
            var key = keyBase + id + "}";

            try
            {
                var ver = new Version(version.Trim());

                uint v = (uint)(ver.Major << 24);
                v |= (uint)(ver.Minor << 16);
                v |= (uint)(ver.Build & 0xffff);
                Microsoft.Win32.Registry.SetValue(key, "Version", v, Microsoft.Win32.RegistryValueKind.DWord);
                Microsoft.Win32.Registry.SetValue(key, "VersionMajor", ver.Major, Microsoft.Win32.RegistryValueKind.DWord);
                Microsoft.Win32.Registry.SetValue(key, "VersionMinor", ver.Minor, Microsoft.Win32.RegistryValueKind.DWord);
                var i = version.LastIndexOf(".");
                var dv = version.Substring(0, i);
                Microsoft.Win32.Registry.SetValue(key, "DisplayVersion", dv, Microsoft.Win32.RegistryValueKind.String);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the update log bounded: a file over 1 MB (1,048,576 bytes) is deleted whole, and
        /// WriteToUpdateLog starts a new one. Called at the start of each update run.
        /// </summary>
        void CheckLogFile()
        {
            var logFile = PathUtils.UpdateLogFileName;

            // only if file exists
            if (!File.Exists(logFile))
            {
                return;
            }

            try
            {
                var info = new FileInfo(logFile);

                // if log file bigger than 1MB, just delete it
                if (info.Length > 1024 * 1024)
                {
                    info.Delete();
                }
            }
            catch (Exception)
            {
            }
        }
        void WriteToUpdateLog(string mes)
        {
            try
            {
                // Each entry is the local time, a space, the message and a newline; append
                // failures are ignored.
                mes = String.Format("{0} {1}\n", DateTime.Now, mes);
                File.AppendAllText(PathUtils.UpdateLogFileName, mes);
            }
            catch (Exception)
            {
                // do nothing for now
            }
        }
        /// <summary>
        /// Sets the status message, then picks the install route by software id. The updater's own
        /// package goes to an external updater process, the Imimik package to UpdateImimik, and any
        /// other id has no install step here.
        /// </summary>
        async Task InstallUpdate(Software soft)
        {
            m_ProcessStatus.Message = string.Format("Installing {0}", soft.Update.update_name);
            switch (soft.software_id)
            {
                case jalvaRioSoftwareId:
                    LaunchSelfUpdate(soft);
                    break;
                case ImimikSoftwareId:
                    await UpdateImimik(soft);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Writes selfUpdate.dbd for DoInitCheck to read after the restart, optionally waits for
        /// the user's permission, then starts jalvaRior.exe with "/update". The files themselves
        /// were downloaded by DownloadUpdate into the SelfUpdate folder.
        /// </summary>
        void LaunchSelfUpdate(Software soft)
        {
            // File containing
            //  Software version
            //  Update name
            //  Update id
            //  Update description
            try
            {
                var dbdFile = String.Format(@"{0}\selfUpdate.dbd", PathUtils.jalvaRioDataPath);
                var desc = new StringBuilder();
                // The line order (version, name, id, description) must match the indexes
                // DoInitCheck reads.
                desc.AppendLine(soft.curr_version);
                desc.AppendLine(soft.Update.update_name);
                desc.AppendLine(soft.Update.update_id);
                desc.AppendLine(soft.Update.description);
                File.WriteAllText(dbdFile, desc.ToString());
            }
            catch (Exception)
            {
                // do nothing for now
            }

            // if manaual update, wait for user to allow that
            if (m_RunningManualUpdate && m_UIConnected)
            {
                // signal state requiring permisssion
                m_ManualSelfUpdateAllowed = false;
                m_ProcessStatus.State = ProcessState.WaitingAuthorizeSelfUpdate;

                // Waits up to 60,000 ms for AllowSelfUpdate. AutoResetEvent resets on release, but
                // a Set made before this wait would release it at once.
                bool signaled = m_ManualAuthEvent.WaitOne(60 * 1000);
                if (!signaled)
                {
                    m_ProcessStatus.Message = "Waiting for user permission expired, please try again";
                    m_ProcessStatus.ShowMessage = true;
                    // Throwing GoodException ends the update run; StartUpdateThread then sets Idle
                    // without changing the timeout message set above.
                    throw new GoodException("No update found");
                }

                if (!m_ManualSelfUpdateAllowed)
                {
                    m_ProcessStatus.Message = "You rejected updating jalvaRio, please try again later";
                    m_ProcessStatus.ShowMessage = true;
                    throw new GoodException(m_ProcessStatus.Message);
                }
            }

            // get the path to jalvaRior.exe
            var assyFileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var binDir = Path.GetDirectoryName(assyFileName);

            var updater = String.Format(@"{0}\jalvaRior.exe", binDir);

            try
            {
                // Starting the updater is the last step; a launch failure only sets the message
                // and returns normally.
                Process.Start(updater, "/update");
            }
            catch (Exception e)
            {
                m_ProcessStatus.Message = String.Format("Error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Refuses to run while an "imbackup" process exists. Otherwise it stops the Imimik
        /// service, kills its UI and tray processes, copies the files, then restarts the service
        /// and the UI. Each step's errors are logged, not thrown, so the steps after it still run.
        /// </summary>
        async Task UpdateImimik(Software soft)
        {
            // Stop imimik service and kill tray app and UI
            var procs = Process.GetProcessesByName("imbackup");
            if (procs.Length > 0)
            {
                m_ProcessStatus.Message = "Skipped Imimik update because backup is running";
                m_ProcessStatus.ShowMessage = true;
                throw new GoodException(m_ProcessStatus.Message);
            }

            // Stays null only if the ServiceController constructor throws; if Stop fails, the
            // service is still started again after the file copy.
            ServiceController imimikSrv = null;

            try
            {
                imimikSrv = new ServiceController("Imimik");
                imimikSrv.Stop();
                imimikSrv.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            catch (Exception e)
            {
                var mes = String.Format("While stopping imimik service\n{0}", e);
                WriteToUpdateLog(mes);
            }

            bool uiWasRunning = false;
            int uiSessionId = 0;
            var execPath = "";

            procs = Process.GetProcessesByName("imimik");
            // With several UI processes, the session id and path of the last one are kept, so only
            // one UI is restarted afterwards.
            foreach (var proc in procs)
            {
                uiWasRunning = true;
                uiSessionId = proc.SessionId;
                execPath = proc.MainModule.FileName;

                try
                {
                    proc.Kill();
                }
                catch (Exception ex)
                {
                    var mes = String.Format("While stopping imimik UI\n{0}", ex);
                    WriteToUpdateLog(mes);
                }
            }
            // Stop tray app
            procs = Process.GetProcessesByName("imtray");
            foreach (var proc in procs)
            {
                try
                {
                    proc.Kill();
                }
                catch (Exception ex)
                {
                    var mes = String.Format("While stopping imimik tray app\n{0}", ex);
                    WriteToUpdateLog(mes);
                }
            }

            // Perform copying of update files
            try
            {
                // A failed copy has already been recorded as "Failed" history by
                // InstallUpdateFiles; here it is only logged, so the service and UI are still
                // restarted.
                await InstallUpdateFiles(soft);
            }
            catch (Exception ex)
            {
                var mes = String.Format("Error installing {0}\n{1}", soft.Update.update_name, ex);
                WriteToUpdateLog(mes);
            }

            // Restart imimik service, and the UI if it was running before
            if (imimikSrv != null)
            {
                try
                {
                    imimikSrv.Start();
                    imimikSrv.WaitForStatus(ServiceControllerStatus.Running);
                }
                catch (Exception ex)
                {
                    var mes = String.Format("While starting imimik service\n{0}", ex);
                    WriteToUpdateLog(mes);
                }
                // Disposed after the restart attempt whether or not Start succeeded.
                imimikSrv.Dispose();
            }

            if (uiWasRunning)
            {
                TrayHelper.StartAppInSession(uiSessionId, execPath);
            }
        }

        /// <summary>
        /// Copies every downloaded file over the installed one inside a TransactionScope, then
        /// records history, updates the stored and registry versions, and reports success to the
        /// server. Only the copy stage and the steps before it are inside the try; a failure
        /// records "Failed" history and is rethrown to the caller.
        /// </summary>
        async Task<bool> InstallUpdateFiles(Software app)
        {
            // The path to which all the update files have been downloaded to
            var updatePath = PathInside(PathUtils.DownloadsFolder, app.Update.update_name);

            var hist = new UpdateHistory();
            hist.SoftwareId = app.software_id;
            hist.Description = app.Update.description;
            hist.InstallDate = DateTime.Now;
            hist.Name = app.Update.update_name;

            var txMgr = new TxFileManager();

            try
            {
                using (var txn = new System.Transactions.TransactionScope())
                {
                    foreach (var file in app.Update.Files)
                    {
                        // get the source path of the file
                        var srcPath = PathInside(updatePath, file.file_name);

                        // target is that of install path
                        var tgtPath = PathInside(app.InstallPath, file.file_name);

                        txMgr.Copy(srcPath, tgtPath, true);

                        file.Installed = true;
                    }

                    // Complete is reached only after every file has been copied; an exception
                    // skips it, so the scope is disposed without completing.
                    txn.Complete();
                }

                hist.Result = "Success";
                m_TheDb.AddHistory(hist);
                m_TheDb.SetLastInstallTime(hist.InstallDate);

                // update current version for the application
                // and the resgitry version, to mimic what CP does
                m_TheDb.UpdateSoftwareVersion(app.software_id, app.curr_version);
                UpdateCPSoftwareVersion(app.software_id, app.curr_version);

                await m_UpdateClient.ReportUpdateInstalledAsync(app.Update.update_id, m_MachineId, "Success");

                return true;
            }
            catch (Exception e)
            {
                hist.Result = "Failed";
                m_TheDb.AddHistory(hist);
                throw e;
            }
        }

        #region IControl implementation

        /// <summary>
        /// Called through the IPC server, so the database must already be open; ServiceThread opens
        /// it before starting the server.
        /// </summary>
        public void RegisterSoftware(string id, string name, int arch, string version, string installPath)
        {
            m_TheDb.RegisterSoftware(id, name, arch, version, installPath);
        }

        public void RemoveSoftware(string id)
        {
            m_TheDb.RemoveSoftware(id);
        }

        /// <summary>
        /// Returns the live shared instance, not a copy, so the caller sees fields the update task
        /// is still changing.
        /// </summary>
        public ProcessStatus GetProcessState()
        {
            return m_ProcessStatus;
        }

        #endregion

        /// <summary>
        /// The UI command methods store the command and signal index 1; the field is read after
        /// WaitAny returns, so a second command before then replaces the first.
        /// </summary>
        public void UpdateSettings()
        {
            this.m_UiCommand = UICommand.UpdateSettings;
            this.m_WaitHandles[1].Set();
        }
        public void CheckForUpdates()
        {
            this.m_UiCommand = UICommand.CheckForUpdates;
            this.m_WaitHandles[1].Set();
        }
        public void InstallUpdates()
        {
            this.m_UiCommand = UICommand.InstallUpdates;
            this.m_WaitHandles[1].Set();
        }

        public void CancelOperation()
        {
            this.m_UiCommand = UICommand.CancelOperation;
            this.m_WaitHandles[1].Set();
        }

        /// <summary>
        /// The answer is stored before the event is set so LaunchSelfUpdate reads the new value
        /// once it wakes.
        /// </summary>
        public void AllowSelfUpdate(bool allowed)
        {
            this.m_ManualSelfUpdateAllowed = allowed;
            m_ManualAuthEvent.Set();
        }

        public void UIConnected()
        {
            this.m_UIConnected = true;
        }

        public void UIDisconnected()
        {
            this.m_UIConnected = false;
        }

        /// <summary>
        /// The order matters: the database opens before the IPC server can forward calls, and
        /// registration sets m_MachineId before DoInitCheck reports a self-update result.
        /// </summary>
        async Task ServiceThread(CancellationToken token)
        {
            this.m_TheDb.OpenDb();

            this.m_IpcServer.Start();

            await this.CheckRegisteration();

            await this.DoInitCheck();

            int idx;
            // Waits up to 600,000 ms (10 minutes). Index 0 (stop) ends the loop, index 1 is a UI
            // command, and any other return is the timeout.
            while ((idx = WaitHandle.WaitAny(this.m_WaitHandles, 600000)) != 0)
            {
                if (idx == 1)
                {
                    if (m_UiCommand == UICommand.CheckForUpdates)
                    {
                        // Marks the run as manual, so a self update asks the user first;
                        // registration is refreshed before the check.
                        m_RunningManualUpdate = true;
                        await this.CheckRegisteration();

                        // start the updating thread
                        this.StartUpdateThread();
                    }

                    // Reset after each signal so a stale command is not acted on again; only
                    // CheckForUpdates starts work here.
                    m_UiCommand = UICommand.None;
                }
                else // timeout
                {
                    // The mode is reloaded from the database on each timeout, so a mode change
                    // takes effect by the next 10-minute tick; in InstallManual mode only UI
                    // requests start checks.
                    this.m_OperationMode = this.m_TheDb.GetOperatingMode();

                    if (m_OperationMode == OperationMode.InstallManual)
                    {
                        // nothing to do in manual mode
                        continue;
                    }

                    m_RunningManualUpdate = false;
                    await this.CheckRegisteration();

                    // start the updating thread
                    this.StartUpdateThread();                    
                }
            }

            // Reached only after the stop signal; shutdown happens in the reverse order of
            // startup.
            this.m_IpcServer.Stop();
            this.m_TheDb.CloseDb();
        }

        /// <summary>
        /// Moves the shared status through CheckingUpdates, DownloadingUpdates and
        /// InstallingUpdates. It ends early by throwing GoodException when nothing is found, or by
        /// returning when no download fully succeeded. StartUpdateThread sets Idle afterwards in
        /// every case.
        /// </summary>
        async Task RunUpdateProcess()
        {
            try
            {
                // Process just started, so state would be Default
                this.m_ProcessStatus.ShowMessage = false;
                this.m_ProcessStatus.State = ProcessState.CheckingUpdates;
                // Cleared so a list from an earlier run is never reused if CheckUpdates returns
                // before setting it.
                this.m_UpdatesList = null;

                // make sure updates log is clean
                CheckLogFile();

                // Time to show that
                await Task.Delay(1200);

                var nUpdates = await this.CheckUpdates();

                // Record the last check time
                this.m_TheDb.SetLastCheckTime(DateTime.Now);

                if (nUpdates == 0 || m_UpdatesList == null)
                {
                    this.m_ProcessStatus.Message = "No update found";
                    this.m_ProcessStatus.ShowMessage = true;
                    throw new GoodException("No update found");
                }

                // calculate total download size
                this.m_TotalDownloadSize = this.m_UpdatesList.Sum(s => s.Update.Files.Sum(f => f.size));

                this.m_ProcessStatus.Message = nUpdates == 1 ? string.Format("Found one update {0} to download", Formatter.FormatSize(this.m_TotalDownloadSize))
                    : string.Format("Found {0} updates {1} to download", nUpdates, Formatter.FormatSize(this.m_TotalDownloadSize));

                // If downloads directory doesn't exist, create it
                if (!Directory.Exists(PathUtils.DownloadsFolder))
                {
                    Directory.CreateDirectory(PathUtils.DownloadsFolder);
                }

                m_SizeDownloaded = 0;

                // State change!, downloading mode now
                m_ProcessStatus.ShowMessage = true;
                m_ProcessStatus.Message = "Starting download ...";
                m_ProcessStatus.State = ProcessState.DownloadingUpdates;

                foreach (var app in this.m_UpdatesList)
                {
                    await DownloadUpdate(app.Update);
                }

                // Counts updates whose every file arrived with the expected size, as marked by
                // DownloadUpdate; updates with any missing file are skipped during install.
                var nDownloads = m_UpdatesList.Where(s => s.Update.Downloaded).Count();

                if (nDownloads == 0)
                {
                    m_ProcessStatus.Message = "Could not download any updates, please try again later";
                    m_ProcessStatus.ShowMessage = true;
                    return;
                }

                m_ProcessStatus.Message = "Preparing to install ...";
                m_ProcessStatus.State = ProcessState.InstallingUpdates;

                foreach (var soft in m_UpdatesList)
                {
                    if (!soft.Update.Downloaded)
                    {
                        continue;
                    }
                    // do the actual installation of the update file
                    await InstallUpdate(soft);
                }

                m_ProcessStatus.Message = "";
                m_ProcessStatus.ShowMessage = false;
            }
            catch (Exception)
            {
                // Rethrows unchanged, so StartUpdateThread decides how each exception is shown.
                throw;
            }
        }

        /// <summary>
        /// Builds the list of updates to apply and returns its count. A software is kept only if it
        /// is registered and selected locally, the server has an update with a newer version, and
        /// the update has at least one file for the registered architecture. A failed software-list
        /// request returns 0; a failed per-software request only skips that software.
        /// </summary>
        async Task<int> CheckUpdates()
        {
            m_ProcessStatus.Message = "";
            m_ProcessStatus.Progress = 0;

            var softResp = await m_UpdateClient.GetSoftwaresAsync();

            if (!softResp.IsSuccess)
            {
                Console.WriteLine("Software List Resp - {0}\n{1}", softResp.Error, softResp.ErrorMessage);
                return 0;
            }

            var appsToUpdate = new List<Software>();

            foreach (var soft in softResp.data)
            {
                // Check if software is registered
                var regApp = this.m_TheDb.GetRegisteredSoftware(soft.software_id);

                if (regApp == null || !regApp.Selected)
                {
                    continue;
                }

                // Check for available updates
                var updResp = await this.m_UpdateClient.GetUpdateAsync(soft.software_id, this.m_MachineId);

                if (!updResp.IsSuccess)
                {
                    // not found means no update available
                    continue;
                }

                var update = updResp.data;

                if (!IsUpdateNewer(regApp.Version, update.software_version))
                {
                    continue;
                }

                // Get the files for update
                var fileResp = await m_UpdateClient.GetUpdateFilesAsync(update.update_id);

                if (!fileResp.IsSuccess)
                {
                    continue;
                }

                var updFiles = fileResp.data;

                if (updFiles.Count == 0)
                {
                    continue;
                }

                soft.Update = update;

                // The x64 flag is checked first, so a registration with both flags gets only
                // 64-bit files; with neither flag every file is kept.
                if (regApp.Arch.HasFlag(SoftwareArch.Arch_x64))
                {
                    soft.Update.Files = updFiles.Where(f => f.is_64_bit).ToList();
                }
                else if (regApp.Arch.HasFlag(SoftwareArch.Arch_x86))
                {
                    soft.Update.Files = updFiles.Where(f => !f.is_64_bit).ToList();
                }

                // Desktop info which we don't get from server side
                soft.arch = regApp.Arch;
                soft.InstallPath = regApp.InstallPath;
                appsToUpdate.Add(soft);
            }

            // filter out those for which there is no corresponding files
            appsToUpdate = appsToUpdate.Where(s => s.Update != null).ToList();
            // Drops entries whose architecture filter left no files, for example an x86-only
            // registration whose update has only 64-bit files.
            appsToUpdate = appsToUpdate.Where(s => s.Update.Files.Count > 0).ToList();

            // filter out items as neccessary
            if (appsToUpdate.Count == 0)
            {
                return 0;
            }

            // If jalvaRio is found in the updates, install it first
            var appJalvaRio = appsToUpdate.Where(s => s.software_id == jalvaRioSoftwareId).FirstOrDefault();
            if (appJalvaRio != null)
            {
                appsToUpdate.Clear();
                appsToUpdate.Add(appJalvaRio);
            }

            // Exclude non selected software during backround mode
            m_ProcessStatus.UnSelectedPresent = false;

            if (this.m_OperationMode == OperationMode.InstallSelected)
            {
                // Removing at index i shifts the next item into slot i, so i-- makes the loop look
                // at it next; with [A, B, C] and B removed, C is checked at index 1.
                for (int i = 0; i < appsToUpdate.Count; ++i)
                {
                    var soft = appsToUpdate[i];

                    var regApp = this.m_TheDb.GetRegisteredSoftware(soft.software_id);
                    if (regApp == null || !regApp.Selected)
                    {
                        m_ProcessStatus.UnSelectedPresent = true;
                        appsToUpdate.Remove(soft);
                        i--;
                    }
                }
            }

            if (appsToUpdate.Count == 0)
            {
                return 0;
            }

            // Set only when something is left to install, so RunUpdateProcess's null check also
            // covers the early returns.
            m_UpdatesList = appsToUpdate;

            return this.m_UpdatesList.Count;
        }

        /// <summary>
        /// Compares numerically per part, so "1.2.3" to "1.10.0" is newer (2 &lt; 10) where a
        /// string comparison would say otherwise. Equal versions, a lower server version, or any
        /// string that Version cannot parse, such as a single number, give false.
        /// </summary>
        bool IsUpdateNewer(string currVer, string newVer)
        {
            try
            {
                Version ver1 = new Version(currVer.Trim());
                Version ver2 = new Version(newVer.Trim());

                var result = ver1.CompareTo(ver2);

                if (result < 0)
                    return true;
            }
            catch (Exception)
            {
                // Don't do anything for now
            }
            return false;
        }

        /// <summary>
        /// Joins name onto baseDir and throws InvalidDataException unless the full result lies
        /// inside baseDir. With base C:\dl, "a\b.dll" gives C:\dl\a\b.dll, while "..\x.dll"
        /// resolves to C:\x.dll and is rejected. An empty base is treated as the current drive's
        /// root.
        /// </summary>
        static string PathInside(string baseDir, string name)
        {
            var root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "\\" : baseDir);
            // The trailing separator stops a sibling such as C:\dl2 from passing the prefix test
            // for C:\dl.
            var prefix = root.EndsWith("\\") ? root : root + "\\";
            var full = Path.GetFullPath(String.Format("{0}\\{1}", baseDir, name));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(String.Format("Invalid file name {0}", name));
            }
            return full;
        }

        /// <summary>
        /// Downloads every file of one update into a fresh folder. The updater's own package always
        /// uses DownloadsFolder\SelfUpdate, and other packages use a folder named after the update.
        /// A file counts as downloaded only when the byte count returned matches the expected size.
        /// </summary>
        async Task DownloadUpdate(SoftwareUpdate update)
        {
            string dlDir;

            if (update.software_id == jalvaRioSoftwareId)
            {
                dlDir = String.Format("{0}\\SelfUpdate", PathUtils.DownloadsFolder);
            }
            else
            {
                dlDir = PathInside(PathUtils.DownloadsFolder, update.update_name);
            }

            // Deleting and recreating the folder means files left from an earlier attempt never
            // count toward this download.
            if (Directory.Exists(dlDir))
            {
                Directory.Delete(dlDir, true);
            }

            Directory.CreateDirectory(dlDir);

            // Reset the download status
            update.Downloaded = false;

            foreach (var file in update.Files)
            {
                var tgtFile = PathInside(dlDir, file.file_name);

                var size = await m_Downloader.DownloadFile(update.update_id, file.file_hash, tgtFile);

                // A size mismatch, for example 900 bytes received of 1,000, leaves the file
                // unmarked, which keeps the whole update out of installation.
                if (size == file.size)
                {
                    // file_time is converted from a Unix timestamp and set on the file; the
                    // creation time is set as UTC and the write time as local.
                    var dt = file.file_time.FromUnixTimestamp();

                    File.SetCreationTimeUtc(tgtFile, dt);
                    File.SetLastWriteTime(tgtFile, dt);

                    file.Downloaded = true;

                    m_ProcessStatus.Message = String.Format("Downloaded {0} of {1}", Formatter.FormatSize(m_SizeDownloaded), Formatter.FormatSize(m_TotalDownloadSize));
                }
            }

            var left = update.Files.Where(f => !f.Downloaded).ToList();

            // The update is marked downloaded only when no file is left unmarked.
            if (left.Count == 0)
            {
                update.Downloaded = true;
            }
        }

        /// <summary>
        /// With no stored machine id, registers a new machine; otherwise sends changed machine
        /// details. If registration fails, m_MachineId stays null and the next call tries again.
        /// </summary>
        async Task CheckRegisteration()
        {
            m_MachineId = m_TheDb.MachineId;

            if (m_MachineId == null)
            {
                await RegisterMachine();
            }
            else
            {
                await UpdateMachine();
            }
        }

        async Task RegisterMachine()
        {
            var machine = new Machine();

            // A new random GUID becomes the machine id; it is stored and adopted only when the
            // server accepts the registration.
            machine.machine_id = Guid.NewGuid().ToString();
            machine.machine_name = Environment.MachineName;
            machine.client_version = PathUtils.jalvaRioVersion;
            machine.os_info = OSVersionInfo.FullVersionString;

            var resp = await this.m_UpdateClient.RegisterMachineAsync(machine);

            if (!resp.IsSuccess)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Error Registering Machine" + "\r\n");
                sb.AppendFormat("Error {0}, {1}\r\n", resp.Error, resp.ErrorMessage);

                try
                {
                    var logFile = String.Format(@"{0}\registration.log", PathUtils.jalvaRioDataPath);
                    // registration.log is overwritten on every attempt, so it holds only the
                    // latest outcome.
                    File.WriteAllText(logFile, sb.ToString());
                }
                catch (Exception)
                {

                }
                return;
            }

            m_TheDb.Machine = machine;

            m_MachineId = machine.machine_id;

            // write a log file to indicate success
            var sb1 = new StringBuilder();
            sb1.AppendLine("Machine Registration - Success" + "\r\n");
            try
            {
                var logFile = String.Format(@"{0}\registration.log", PathUtils.jalvaRioDataPath);
                File.WriteAllText(logFile, sb1.ToString());
            }
            catch (Exception)
            {

            }
        }

        async Task UpdateMachine()
        {
            var machine = m_TheDb.Machine;

            if (machine == null)
            {
                return;
            }

            // Contacts the server only when the name, client version or OS string differ from the
            // stored record.
            if (machine.machine_name == Environment.MachineName &&
                machine.client_version == PathUtils.jalvaRioVersion &&
                machine.os_info == OSVersionInfo.FullVersionString)
            {
                return;
            }

            machine.machine_name = Environment.MachineName;
            machine.client_version = PathUtils.jalvaRioVersion;
            machine.os_info = OSVersionInfo.FullVersionString;

            var resp = await this.m_UpdateClient.UpdateMachineAsync(machine);

            if (!resp.IsSuccess)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Error Updating Machine Registration" + "\r\n");
                sb.AppendFormat("Error {0}, {1}\r\n", resp.Error, resp.ErrorMessage);

                try
                {
                    var logFile = String.Format(@"{0}\registration.log", PathUtils.jalvaRioDataPath);
                    File.WriteAllText(logFile, sb.ToString());
                }
                catch (Exception)
                {

                }
                return;
            }

            // The database is updated only after the server accepts the change, so after a failed
            // call the stored values still differ and the update is tried again next time.
            m_TheDb.Machine = machine;

            // write a log file to indicate success
            var sb1 = new StringBuilder();
            sb1.AppendLine("Machine Registration Update - Success" + "\r\n");
            try
            {
                var logFile = String.Format(@"{0}\registration.log", PathUtils.jalvaRioDataPath);
                File.WriteAllText(logFile, sb1.ToString());
            }
            catch (Exception)
            {

            }
        }
    }

}
