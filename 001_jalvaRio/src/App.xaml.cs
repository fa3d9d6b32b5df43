using System;
using System.Windows;

namespace jalvaRio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // No arguments means a normal launch with the main window.
            if (e.Args.Length==0)
            {
                MainWindow wnd = new MainWindow();
                wnd.Show();
                wnd.Activate();
                return;
            }
            // Elevated relaunch from ServiceHelper: start the service and exit without opening any
            // window.
            if (e.Args[0]=="/startservice")
            {
                ServiceHelper.StartService();
                System.Environment.Exit(0);
                return;
            }
            // Any other argument opens no window, so nothing else would end the app.
            Shutdown();
        }
    }
}
