using System.ServiceProcess;

namespace jalvaRio.Service
{
    /// <summary>
    /// The Windows service "jalvaRio": the service manager's start and stop run jalvaRioService.
    /// </summary>
    class Program : ServiceBase
    {
        jalvaRioService m_Service = new jalvaRioService();

        public Program()
        {
            ServiceName = "jalvaRio";
        }

        protected override void OnStart(string[] args)
        {
            m_Service.StartService();
        }

        protected override void OnStop()
        {
            m_Service.StopService();
        }

        static void Main()
        {
            ServiceBase.Run(new Program());
        }
    }
}
