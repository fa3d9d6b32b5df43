using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using jalvaRio.Data;
using jalvaRio.Data.IPC;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using System.Windows.Threading;

namespace jalvaRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool bSettingsVisible = false;
        private Storyboard animWait;

        private Client m_IpcClient = null;
        private jalvaRioDb m_TheDb = null;

        /// <summary>
        /// Mirrors combMode.SelectedIndex (0, 1, 2); -1 means settings have not been loaded yet.
        /// </summary>
        private int m_LastOperatingMode = -1;
        private bool m_bUiLoaded = false;

        private DispatcherTimer m_Timer = null;

        /// <summary>
        /// Latest state polled from the service on each timer tick.
        /// </summary>
        private ProcessStatus m_ServiceStatus;

        /// <summary>
        /// Last state acted on, so one-off UI changes and the self-update prompt run once per state
        /// change.
        /// </summary>
        private ProcessState m_LastState;

        private bool m_bSettingsChanged = false;

        public MainWindow()
        {
            InitializeComponent();
            m_Timer = new DispatcherTimer();
            // Polls the service every 300 ms.
            m_Timer.Interval = new TimeSpan(0,0,0,0, 300);
            m_Timer.Tick += new EventHandler(m_Timer_Tick);

            m_TheDb = new jalvaRioDb();
            
            m_IpcClient = new Client();
            lbVersion.Text = String.Format("Version {0}",PathUtils.jalvaRioVersion);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            gridSettButtons.IsEnabled = false;
            btnSelectUpdates.Visibility = System.Windows.Visibility.Hidden;
            btnInstallNow.Visibility = System.Windows.Visibility.Hidden;

            gridProg.Visibility = System.Windows.Visibility.Hidden;


            animWait = (Storyboard)this.FindResource("StoryWait");

            // Startup sleeps and waits on the service, so it runs off the UI thread; results come
            // back through Dispatcher.BeginInvoke.
            Thread th = new Thread(() =>
            {
                DoStartup();
            });
            th.Start();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void m_Timer_Tick(object sender, EventArgs e)
        {
            // Stopped while working so a slow call or a modal message box cannot let ticks pile
            // up.
            m_Timer.Stop();
            try
            {
                if (m_IpcClient == null)
                {
                    m_IpcClient = new Client();
                    m_IpcClient.Connect();
                }

                m_ServiceStatus = m_IpcClient.Control.GetProcessState();
                
                UpdateStatus();

            }
            catch (Exception)
            {
                // Closing and dropping the client makes the next tick reconnect from scratch.
                m_IpcClient.Close();
                m_IpcClient = null;
            }
            m_Timer.Start();
        }

        private void UpdateStatus()
        {
            // Download and install messages carry progress, so they are refreshed on every tick,
            // not only when the state changes.
            if (m_ServiceStatus.State == ProcessState.DownloadingUpdates)
            {
                lbMessage2.Text = m_ServiceStatus.Message;
            }
            else if (m_ServiceStatus.State == ProcessState.InstallingUpdates)
            {
                lbMessage2.Text = m_ServiceStatus.Message;
            }

            // Everything below runs only when the state differs from the previous tick.
            if (m_ServiceStatus.State == m_LastState) return;
            m_LastState = m_ServiceStatus.State;

            OperationMode opmode = 0;

            switch(m_ServiceStatus.State)
            {
                case ProcessState.Idle:
                    {
                        UpdateTimes();
                        opmode = m_TheDb.GetOperatingMode();
                        if (opmode == OperationMode.InstallAll)
                        {
                            lbMessageMain.Text = "You have selected to automatically install all updates";
                        }
                        else if (opmode== OperationMode.InstallSelected)
                        {
                            lbMessageMain.Text = "You have selected to automatically install selected updates";
                        }
                        else
                        {
                            lbMessageMain.Text = "You have adapted to manually install updates";
                        }

                        if (m_ServiceStatus.ShowMessage)
                        {
                            lbMessage2.Text = m_ServiceStatus.Message;
                        }
                        else
                        {
                            lbMessage2.Text = "";
                        }
                        btnCheckNow.Visibility = System.Windows.Visibility.Visible;
                        StopWait();
                        break;
                    }
                case ProcessState.CheckingUpdates:
                    {
                        lbMessageMain.Text = "Checking for updates ...";
                        lbMessage2.Text = "";
                        btnCheckNow.Visibility = System.Windows.Visibility.Hidden;
                        StartWait();
                        break;
                    }
                case ProcessState.CheckedUpdates:
                    {
                        StopWait();
                        lbMessageMain.Text = "Updates are available";
                        break;
                    }
                case ProcessState.DownloadingUpdates:
                    {
                        lbMessageMain.Text = "Downloading updates";
                        lbMessage2.Text = m_ServiceStatus.Message;
                        break;
                    }
                case ProcessState.WaitingAuthorizeSelfUpdate:
                    {
                        lbMessageMain.Text = "jalvaRio needs to update itself";
                        // Modal prompt on a tick; the timer stays stopped until it is answered.
                        MessageBoxResult res =
                            MessageBox.Show("jalvaRio needs to close to update itself\nWould you like this?", "jalvaRio",
                                 MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (res == MessageBoxResult.Yes)
                        {
                            m_IpcClient.Control.AllowSelfUpdate(true);
                        }
                        else
                        {
                            m_IpcClient.Control.AllowSelfUpdate(false);
                        }
                        break;
                    }
                case ProcessState.RebootRequired:
                    {
                        break;
                    }
                case ProcessState.InstallingUpdates:   
                    {
                        lbMessageMain.Text = "Installing Updates";
                        lbMessage2.Text = m_ServiceStatus.Message;
                        break;
                    }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {                
                // Tells the service the UI is gone; failures are ignored because the window closes
                // anyway.
                m_IpcClient.Control.UIDisconnected();
            }
            catch (Exception)
            {
                
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (m_bSettingsChanged)
            {
                MessageBoxResult res =
                   MessageBox.Show("Changed settings not saved!\nDo you want to exit without saving settings?", "jalvaRio - Settings changed",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.No)
                {
                    return;
                }
            }
            else
            {
                MessageBoxResult res =
                    MessageBox.Show("Are you sure to exit?\t", "jalvaRio",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.No)
                {
                    return;
                }
            }
            m_Timer.Stop();
            this.Close();
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The Settings button toggles the settings panel in and out.
            if (bSettingsVisible == true)
            {
                if (m_bSettingsChanged)
                {
                    MessageBoxResult res =
                       MessageBox.Show("Changed settings not saved!\nDo you want to close without saving settings?", "jalvaRio - Settings changed",
                            MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (res == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                bSettingsVisible = false;
                DoSlideLeftToRight(this.GridMain, this.GridSettings);
            }
            else
            {
                // Settings are reloaded from the database each time the panel opens, discarding
                // unsaved edits.
                LoadSettings();
                bSettingsVisible = true;
                DoSlideRightToLeft(this.GridSettings, this.GridMain);
            }
        }

        private void LoadSettings()
        {
            OperationMode opmode = m_TheDb.GetOperatingMode();
            switch (opmode)
            {
                case OperationMode.InstallAll:
                    {
                        // Set before SelectedIndex so the SelectionChanged handler sees no change
                        // and does not mark settings dirty.
                        m_LastOperatingMode = 0;
                        combMode.SelectedIndex = 0;
                        lstApps.IsEnabled = false;
                        break;
                    }
                case OperationMode.InstallSelected:
                    {
                        m_LastOperatingMode = 1;
                        combMode.SelectedIndex = 1;
                        lstApps.IsEnabled = true;
                        break;
                    }
                case OperationMode.InstallManual:
                    {
                        m_LastOperatingMode = 2;
                        combMode.SelectedIndex = 2;
                        lstApps.IsEnabled = true;
                        break;
                    }
            }
            // Apply/Cancel stay disabled until the user changes something.
            gridSettButtons.IsEnabled = false;
            m_bSettingsChanged = false;
            lstApps.ItemsSource = m_TheDb.GetRegisteredSoftware();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void StartWait()
        {
            gridProg.Visibility = System.Windows.Visibility.Visible;
            animWait.Begin();
        }

        private void StopWait()
        {
            gridProg.Visibility = System.Windows.Visibility.Hidden;
            animWait.Stop();
        }

        private void btnCheckNow_Click(object sender, RoutedEventArgs e)
        {

            // Uses its own short-lived connection rather than the polling client.
            using (Client c = new Client())
            {
                try
                {
                    c.Connect();
                    c.Control.CheckForUpdates();
                    c.Close();
                }
                catch (Exception ex)
                {
                    string mes = String.Format("Error Requesting\n{0}", ex);
                    ShowError(mes);
                }
            }
            
            
        }

        private void btnSelectUpdates_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnInstallNow_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnViewHistory_Click(object sender, RoutedEventArgs e)
        {
            lstHistory.ItemsSource = m_TheDb.GetHistory();
            DoSlideRightToLeft(GridHistory, GridMain);
        }

        private void btnBackHistory_Click(object sender, RoutedEventArgs e)
        {
            DoSlideLeftToRight(GridMain, GridHistory);
        }

        private void btnApplySettings_Click(object sender, RoutedEventArgs e)
        {
            // Mode is written before the per-application selections; an empty list source stops
            // after saving the mode.
            m_bSettingsChanged = false;

            //Get new operating mode
            OperationMode opmode = OperationMode.InstallAll;
            if (combMode.SelectedIndex == 1)
            {
                opmode = OperationMode.InstallSelected;
            }
            else if (combMode.SelectedIndex == 2)
            {
                opmode = OperationMode.InstallManual;
            }
            // save to db
            m_TheDb.SetOperatingMode(opmode);

            //Get software

            ObservableCollection<RegisteredSoftware> collSoft = (ObservableCollection<RegisteredSoftware>)lstApps.ItemsSource;
            if (collSoft==null)
            {
                return;
            }
            foreach (RegisteredSoftware s in collSoft)
            {
                m_TheDb.SetSoftwareSelected(s.Id, s.Selected);
            }
        }

        private void btnCancelSettings_Click(object sender, RoutedEventArgs e)
        {
            // Cleared around the reload so the events it fires do not mark settings as changed.
            bSettingsVisible = false;
            LoadSettings();
            bSettingsVisible = true;
        }

        private void combMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made while the panel is hidden or being reloaded.
            if (bSettingsVisible==false) return;
            if (m_LastOperatingMode==combMode.SelectedIndex)
            {
                return;
            }
            m_LastOperatingMode = combMode.SelectedIndex;
            if (m_bUiLoaded)
            {
                m_bSettingsChanged = true;
            }
            gridSettButtons.IsEnabled = true;

            ObservableCollection<RegisteredSoftware> collSoft = (ObservableCollection<RegisteredSoftware>)lstApps.ItemsSource;

            switch (m_LastOperatingMode)
            {
                case 0:
                    {
                        // Installing all updates ticks every application and locks the list.
                        lstApps.IsEnabled = false;
                        //set all as selected
                        foreach (RegisteredSoftware s in collSoft)
                        {
                            s.Selected = true;
                        }
                        break;
                    }
                case 1:
                    {
                        lstApps.IsEnabled = true;

                        break;
                    }
                case 2:
                    {
                        lstApps.IsEnabled = true;
                        break;
                    }
            }
        }

        private void SoftwareSelectCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Same guard as combMode_SelectionChanged, so reloading the list does not count as a
            // user edit.
            if (bSettingsVisible == false) return;
            m_bSettingsChanged = true;
            gridSettButtons.IsEnabled = true;
        }

        /// <summary>
        /// Slides eleIn in from the right and eleOut out to the left. The transform names must be
        /// "trans" plus the grid name, as in MainWindow.xaml.
        /// </summary>
        private void DoSlideRightToLeft(Grid eleIn, Grid eleOut)
        {
            string gridInName = eleIn.Name;
            string gridOutName = eleOut.Name;
            string gridOutTransName = "trans" + eleOut.Name;
            string gridInTransName = "trans" + eleIn.Name;

            Storyboard story = (Storyboard)this.FindResource("SlideRightToLeft");
            // Children order in the storyboard resource: show incoming, hide outgoing after 0.4 s,
            // move outgoing, move incoming.
            Storyboard.SetTargetName(story.Children[0], gridInName);
            Storyboard.SetTargetName(story.Children[1], gridOutName);
            Storyboard.SetTargetName(story.Children[2], gridOutTransName);
            Storyboard.SetTargetName(story.Children[3], gridInTransName);
            story.Begin();
        }

        /// <summary>
        /// Mirror of DoSlideRightToLeft, moving the other way with the same naming and Children
        /// order.
        /// </summary>
        private void DoSlideLeftToRight(Grid eleIn, Grid eleOut)
        {
            string gridInName = eleIn.Name;
            string gridOutName = eleOut.Name;
            string gridOutTransName = "trans" + eleOut.Name;
            string gridInTransName = "trans" + eleIn.Name;

            Storyboard story = (Storyboard)this.FindResource("SlideLeftToRight");
            Storyboard.SetTargetName(story.Children[0], gridInName);
            Storyboard.SetTargetName(story.Children[1], gridOutName);

            Storyboard.SetTargetName(story.Children[2], gridOutTransName);
            Storyboard.SetTargetName(story.Children[3], gridInTransName);
            story.Begin();
        }

        #region HELPER METHODS
        /// <summary>
        /// show an error
        /// </summary>
        /// <param name="mes"></param>
        private void ShowError(string mes)
        {
            MessageBox.Show(this, mes, "jalvaRio", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// update the last check/install times
        /// </summary>
        private void UpdateTimes()
        {
            DateTime tCheck = m_TheDb.GetLastCheckTime();
            DateTime tInstall = m_TheDb.GetLastInstallTime();
            lbLastCheckTime.Text = Formatter.FormatDateWithDays(tCheck);
            lbLastInstallTime.Text = Formatter.FormatDateWithDays(tInstall);
        }

        /// <summary>
        /// Called from the startup thread; marshals onto the UI thread before touching controls.
        /// </summary>
        public void StartupFinished(bool bSuccess, string errmes)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (bSuccess)
                {
                    InitUI();
                }
                else
                {
                    MessageBox.Show(this, errmes,
                        "jalvaRio", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                }
            }));
        }

        private void InitUI()
        {
            Storyboard storySplash = (Storyboard)this.FindResource("SplashStoryboard");
            storySplash.Begin();

            UpdateTimes();

            // Set before the timer starts so later mode changes count as user edits.
            m_bUiLoaded = true;
            m_Timer.Start();
        }

        private void UpdateUI(string message)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lbSplashStatus.Text = message;
            }
            ));
        }

        /// <summary>
        /// start up the application
        /// </summary>
        public void DoStartup()
        {
            // Allows up to 5 start attempts, 2 s apart, before giving up.
            int iCounter = 0;
            Thread.Sleep(1000);
            while (!IsServiceRunning())
            {
                iCounter++;
                if (iCounter > 5)
                {
                    StartupFinished(false, "Failed to start jalvaRio service");
                    return;
                }
                UpdateUI("Starting jalvaRio service ...");
                // A failed or declined start ends startup at once, without retrying.
                if (!ServiceHelper.StartService())
                {
                    StartupFinished(false, "Failed to start jalvaRio service");
                    return;
                }
                Thread.Sleep(2000);
            }

            UpdateUI("Connecting to jalvaRio service ...");

            Thread.Sleep(400);
            try
            {
                m_IpcClient.Connect();
                // A first round trip proves the connection works before the UI is shown.
                m_IpcClient.Control.GetProcessState();
            }
            catch (Exception)
            {
                StartupFinished(false, "Failed to connect to jalvaRio service");
                return;
            }

            UpdateUI("Connecting to jalvaRio service ... Connected");
             
            Thread.Sleep(400);

            UpdateUI("Loading configuration ...");

            try
            {
                m_TheDb.OpenDb();

                Thread.Sleep(400);

                // The service is told about the UI only after the database is open.
                m_IpcClient.Control.UIConnected();
            }
            catch (Exception)
            {
                StartupFinished(false, "Failed to load configuration");
                return;
            }
                        
            UpdateUI("Loading configuration ... done");

            Thread.Sleep(250);

            StartupFinished(true, "");
        }

        public bool IsServiceRunning()
        {
            // A missing service or access error counts as not running.
            try
            {
                using ServiceController sc = new ServiceController("jalvaRio");
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {   
                
            }
            return false;
            
        }


        #endregion
    }
}
