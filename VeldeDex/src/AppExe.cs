/*
 * Scheduled job that starts an external program from the path in its job data, passing the
 * argument string when one is set; any failure is logged instead of rethrown.
 */
using log4net;
using Quartz;
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text;

namespace VeldeDex
{
    public class AppExe : IJob
    {
        private static ILog logger = LogManager.GetLogger(typeof(AppExe).Name);

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var dataMap = context.JobDetail.JobDataMap;

                string path= dataMap.GetString("tbExePercorsoProcesso");
                string parameters = dataMap.GetString("tbExeParametri");

                // An empty or missing argument string uses the single-argument overload. Disposing
                // releases only the Process handle, so the started program keeps running.
                if (!string.IsNullOrEmpty(parameters))
                {
                    System.Diagnostics.Process.Start(path, parameters)?.Dispose();
                }
                else
                {
                    System.Diagnostics.Process.Start(path)?.Dispose();
                }
            }
            catch (Exception exc)
            {
                logger.Error("AppExe - Execute -> " + exc.Message);
            }
        }
    }
}
