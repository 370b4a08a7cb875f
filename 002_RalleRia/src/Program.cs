using System.ServiceProcess;

namespace RalleRia
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            // Only this service is run in the process.
            ServiceBase[] servicesToRun = new ServiceBase[] { new MainService() };
            // Blocks until the service stops, so it works only when launched by the service
            // manager.
            ServiceBase.Run(servicesToRun);
        }
    }
}
