/*
 * Scheduled job that runs an XML import and then an order export against one SQL Server database
 * and one file path, both taken from the job data. Both steps share one try block, so an import
 * failure skips the export and only the message is logged.
 */
using VelroVelImportXMLCommon;
using Quartz;
using System;
using System.Threading.Tasks;
using System.Text;
using log4net;

namespace VeldeDex
{
    public class ImportExportXML : IJob
    {
        private static ILog logger = LogManager.GetLogger(typeof(ImportExportXML).Name);

        public async Task Execute(IJobExecutionContext context)
        {
            var dataMap = context.JobDetail.JobDataMap;

            string Istanza = dataMap.GetString("tbXMLSQLIstanza");
            string Database = dataMap.GetString("tbXMLSQLDatabase");
            string User = dataMap.GetString("tbXMLSQLUser");
            string Password = dataMap.GetString("tbXMLSQLPassword");
            string PercorsoFile = dataMap.GetString("tbXMLPercorsoFileXml");
            string IDGruppoDatiUlteriori = dataMap.GetString("tbXMLIDGruppoDatiUlteriori");

            // The scheduler stores this as a real boolean, true when Parametro7 equals "1".
            Boolean ckbGestioneVariantiAttiva = dataMap.GetBoolean("ckbGestioneVariantiAttiva");

            string conn= $@"Data Source={Istanza};Initial Catalog={Database};Persist Security Info=True;User ID={User};Password={Password}";

            try
            {
                // The Import instance is not kept; only its construction is needed here.
                new Import(conn, PercorsoFile, ckbGestioneVariantiAttiva,IDGruppoDatiUlteriori);
                Console.WriteLine("OK Import");
                Export.ExportOrder(conn, PercorsoFile, null);
                Console.WriteLine("OK Export");
            }
            catch (Exception exc)
            {
                logger.Error("ImportExportXML - Execute -> "+exc.Message);
            }

        }
    }
}
