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
            // The jobs log through log4net, set up from the <log4net> section of App.config.
            log4net.Config.XmlConfigurator.Configure();
            // Only this service is run in the process.
            ServiceBase[] servicesToRun = new ServiceBase[] { new MainService() };
            // Blocks until the service stops, so it works only when launched by the service
            // manager.
            ServiceBase.Run(servicesToRun);
        }
    }
}
