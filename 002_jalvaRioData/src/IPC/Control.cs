/*
 * Exposes an IControl implementation on a local named pipe so that another process can read status
 * and send commands. The Server constructor stores the real IControl in a static field of
 * jalvaRioControl. Start then opens a WCF ServiceHost for jalvaRioControl, and each incoming call
 * on that type is forwarded to the stored instance. The Server constructor must run before calls
 * arrive; until then the forwarders do nothing and GetProcessState returns null.
 */
using System;
using System.ServiceModel;


namespace jalvaRio.Data.IPC
{ 
    /// <summary>
    /// ServiceHost creates instances of this service type itself, so no target can be passed to a
    /// constructor, and each instance reads the static ControlService instead.
    /// </summary>
    public class jalvaRioControl : IControl
    {
        /// <summary>
        /// Set by the Server constructor and shared by every instance; while it is null, each
        /// forwarding method is a no-op.
        /// </summary>
        internal static IControl ControlService;

        /// <summary>
        /// Returns null when no target is set, so a caller on the other side of the pipe has to
        /// handle a null status.
        /// </summary>
        public ProcessStatus GetProcessState()
        {
            if (ControlService == null)
            {
                return null;
            }

            return ControlService.GetProcessState();
        }


        public void UpdateSettings()
        {
            if (ControlService != null)
            {
                ControlService.UpdateSettings();
            }
        }

        public void CheckForUpdates()
        {
            if (ControlService != null)
            {
                ControlService.CheckForUpdates();
            }
        }

        public void InstallUpdates()
        {
            if (ControlService != null)
            {
                ControlService.InstallUpdates();
            }
        }

        public void CancelOperation()
        {
            if (ControlService != null)
            {
                ControlService.CancelOperation();
            }
        }

        public void RegisterSoftware(string id, string name, int arch, string version, string installPath)
        {
            if (ControlService != null)
            {
                ControlService.RegisterSoftware(id, name, arch, version, installPath);
            }
        }

        public void RemoveSoftware(string id)
        {
            if (ControlService != null)
            {
                ControlService.RemoveSoftware(id);
            }
        }

        public void AllowSelfUpdate(bool allowed)
        {
            if (ControlService != null)
            {
                ControlService.AllowSelfUpdate(allowed);
            }
        }

        public void UIConnected()
        {
            if (ControlService != null)
            {
                ControlService.UIConnected();
            }
        }

        public void UIDisconnected()
        {
            if (ControlService != null)
            {
                ControlService.UIDisconnected();
            }
        }
    }

    /// <summary>
    /// Constructing a Server replaces the static target, so creating a second Server redirects
    /// calls that reach a host already open.
    /// </summary>
    public class Server : IDisposable
    {
        internal const string IPCBaseAddress = "net.pipe://localhost/jalvaRioIPC";
        private ServiceHost serviceHost;

        public Server(IControl control)
        {
            jalvaRioControl.ControlService = control;
        }

        public void Start()
        {
            // Start does nothing while a host exists, so repeated calls open only one host.
            if (serviceHost == null)
            {
                serviceHost = new ServiceHost(typeof(jalvaRioControl), new Uri(IPCBaseAddress));
                

                serviceHost.AddServiceEndpoint(typeof(IControl), CreateBinding(), "Control");
                serviceHost.Open();
            }
        }

        /// <summary>
        /// The binding of the service's endpoint, which Client uses as well.
        /// </summary>
        internal static NetNamedPipeBinding CreateBinding()
        {
				// Both timeouts are five minutes (0 h, 5 min, 0 s).
				var binding = new NetNamedPipeBinding()
				{
					SendTimeout = new TimeSpan(0, 5, 0),
					ReceiveTimeout = new TimeSpan(0, 5, 0)
				};
				return binding;
        }

        public void Stop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                // Clearing the field lets a later Start build a new host, because a closed
                // ServiceHost cannot be opened again.
                serviceHost = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// The status snapshot that GetProcessState returns across the pipe, made of plain public
    /// settable properties.
    /// </summary>
    public class ProcessStatus
    {
        public ProcessState State { get; set; }
        public string Message { get; set; }
        public int Progress { get; set; }
        public bool UnSelectedPresent { get; set; }
        public bool ShowMessage { get; set; }
    }
}
