/*
 * Quartz job that sends one SMS to each number in a stored list. It reads the SQL Server settings
 * and gateway credentials from the job's data map and loads the list's numbers. It then posts one
 * form per number to the gateway and logs how many were sent. Any error is logged and swallowed,
 * so the scheduler sees the run as successful.
 */
using Quartz;
using System;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using log4net;

namespace VeldeDex
{
    /// <summary>
    /// Sends one SMS with the same text to every number of a list, through the HTTP gateway named
    /// by the SmsGatewayUrl setting.
    /// </summary>
    public class SendSms : IJob
    {
        private static ILog logger = LogManager.GetLogger(typeof(SendSms).Name);

        public async Task Execute(IJobExecutionContext context)
        {
            var dataMap = context.JobDetail.JobDataMap;

            string Istanza = dataMap.GetString("tbSMSIstanza");
            string Database = dataMap.GetString("tbSMSDatabase");
            string User = dataMap.GetString("tbSMSUserSQL");
            string Password = dataMap.GetString("tbSMSPasswordSQL");
            string ListID = dataMap.GetString("tbSMSListID");

            string SmsUser = dataMap.GetString("tbSMSUser");
            string SmsPassword = dataMap.GetString("tbSMSPassword");
            string from = dataMap.GetString("tbSMSFrom");
            string subject = dataMap.GetString("tbSMSSubject");
            string ConsoleId = dataMap.GetString("tbSMSConsoleId");

            using (SqlConnection cn = new SqlConnection($"Data Source={Istanza};Initial Catalog={Database};Persist Security Info=True;User ID={User};Password={Password}"))
            {
                // ListID is sent as a string parameter; the server converts it to the column's
                // type.
                SqlCommand cmd = new SqlCommand("SELECT Numero FROM ListeSMS WHERE IDLista = @IDLista", cn);
                cmd.Parameters.AddWithValue("@IDLista", ListID);
                DataTable result = new System.Data.DataTable();

                try
                {
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    cn.Open();
                    da.Fill(result);
                    // The connection was opened explicitly, so Fill leaves it open; closing it
                    // here frees it before the HTTP calls start.
                    cn.Close();

                    using (WebClient client = new WebClient())
                    {
                        // One POST per row: a number listed twice gets two messages, and an empty
                        // list sends nothing but still logs "0 SMS sent.".
                        foreach (DataRow _row in result.Rows)
                        {
                            // A refused message throws, so the numbers after it are not sent.
                            client.UploadValues(ConfigurationManager.AppSettings["SmsGatewayUrl"], new NameValueCollection
                            {
                                { "user", SmsUser }, { "password", SmsPassword }, { "consoleid", ConsoleId },
                                { "from", from }, { "to", _row["Numero"].ToString() }, { "text", subject }
                            });
                        }
                    }
                    // Reached only when every POST succeeded; the count is the number of rows in
                    // the list.
                    logger.Info("SendSms - " + result.Rows.Count + " SMS sent.");
                }
                catch (Exception Exc)
                {
                    // Only the message is logged, so a failure does not show which number it
                    // reached.
                    logger.Error("SendSms - Execute -> " + Exc.Message);
                }
            }
        }
    }
}
