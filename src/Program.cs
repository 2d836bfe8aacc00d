using System.ServiceProcess;

namespace elriDor
{
    static class Program
    {
        /// <summary>
        /// Runs the service. Under mono-service, OnStart and OnStop are called by the host.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new elriDor() });
        }
    }
}
