/*
 * Scheduled job that runs a SQL query, turns the result into delimited text with a header row, and
 * mails it as a .csv attachment over SMTP. All settings, including the SQL and SMTP credentials,
 * arrive as strings in the job data that the scheduler fills from one database row. The query, the
 * text build and the send share one try block. Any failure there is logged by message only, the
 * job ends without rethrowing, and the connection is disposed either way.
 */
using Quartz;
using System;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using log4net;

namespace VeldeDex
{
    public class CvsEmail : IJob
    {
        private static ILog logger = LogManager.GetLogger(typeof(CvsEmail).Name);

        public async Task Execute(IJobExecutionContext context)
        {
            var dataMap = context.JobDetail.JobDataMap;

            string Istanza = dataMap.GetString("tbEMAILSQLIstanza");
            string Database = dataMap.GetString("tbEMAILSQLDatabase");
            string User = dataMap.GetString("tbEMAILSQLUser");
            string Password = dataMap.GetString("tbEMAILSQLPassword");

            
            string Tsql = dataMap.GetString("tbEMAILSQLTSQL");

            string Host = dataMap.GetString("tbHost");
            string Port = dataMap.GetString("tbPort");
            string Username = dataMap.GetString("tbUsername");
            string PasswordMail = dataMap.GetString("tbPassword");
            string from = dataMap.GetString("tbFrom");
            string to = dataMap.GetString("tbTo");
            string subject = dataMap.GetString("tbSubject");
            string body = dataMap.GetString("tbCorpo");
            string separatore = dataMap.GetString("tbSeparatore");
            string nomeFile = dataMap.GetString("tbNomeFile");

            // This value is later compared with the exact text "True", so any other spelling
            // leaves SSL off.
            string ckSSL = dataMap.GetString("ckSSL");

            using (SqlConnection cn=new SqlConnection($"Data Source={Istanza};Initial Catalog={Database};Persist Security Info=True;User ID={User};Password={Password}"))
            {

                SqlCommand cmd = new SqlCommand(Tsql, cn);
                // Zero lets the query run without a time limit.
                cmd.CommandTimeout = 0;
                DataTable result = new System.Data.DataTable();

                try
                {
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    cn.Open();
                    da.Fill(result);
                    // Fill has already loaded every row, so the connection is closed before the
                    // text is built and mailed.
                    cn.Close();
                    MemoryStream memStream = new System.IO.MemoryStream();
                    StreamWriter SW = new System.IO.StreamWriter(memStream);
                    // The header line holds the column names joined by the separator, with none
                    // after the last. With columns A and B and separator ; it is A;B.
                    int nColCount = result.Columns.Count;
                    for (int i = 0 ; i < nColCount; i++)
                    {
                        SW.Write(result.Columns[i].ToString());
                        if (i < nColCount - 1) SW.Write(separatore);
                    }
                    SW.Write(SW.NewLine);

                    foreach (DataRow _row in result.Rows)
                    {
                        for (int i = 0; i < nColCount; i++)
                        {
                            // A DB null writes nothing and leaves an empty field, so with
                            // separator ; a row (1, NULL) becomes 1;.
                            if(!Convert.IsDBNull(_row[i])) SW.Write(_row[i].ToString());
                            if (i < nColCount - 1) SW.Write(separatore);
                        }
                        SW.Write(SW.NewLine);
                    }

                    // Closing flushes the writer into the memory stream. ToArray still works on a
                    // closed MemoryStream, so the bytes can be read afterwards.
                    SW.Close();

                    byte[] cvsData= memStream.ToArray();

                    if(string.IsNullOrEmpty(nomeFile))
                    {
                        // Without a template, the name is the sortable timestamp with colons and
                        // dashes turned into underscores, in the shape yyyy_MM_ddTHH_mm_ss.
                        nomeFile=DateTime.Now.ToString("s").Replace(":", "_").Replace("-", "_");
                    }
                    else
                    {
                        // Replacements run in order: only the first <mm> receives the month, and a
                        // later <mm> the minutes. "yyy" gives the year and "HH" the 24-hour clock
                        // hour.
                        nomeFile = nomeFile.Replace("<yyyy>", DateTime.Now.ToString("yyy"));
                        nomeFile = new System.Text.RegularExpressions.Regex("<mm>").Replace(nomeFile, DateTime.Now.ToString("MM"), 1);
                        nomeFile = nomeFile.Replace("<dd>", DateTime.Now.ToString("dd"));
                        nomeFile = nomeFile.Replace("<hh>", DateTime.Now.ToString("HH"));
                        nomeFile = nomeFile.Replace("<mm>", DateTime.Now.ToString("mm"));
                    }
                    // The extension is always appended, so a template should not contain .csv
                    // itself.
                    string NomeCompleto = nomeFile+ ".csv";

                    using (MailMessage mail = new MailMessage(from, to))
                    using (SmtpClient smtpClient = new SmtpClient())
                    {
                        smtpClient.EnableSsl = ckSSL== "True";
                        // A port that is not an integer throws here, and the catch below logs it.
                        smtpClient.Port = int.Parse(Port);
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                        // Credentials are always set, so the default credentials are never used.
                        smtpClient.Credentials = new NetworkCredential(Username, PasswordMail);
                        smtpClient.Host = Host;
                        mail.Subject = subject;
                        mail.IsBodyHtml = false;

                        // The attachment reads from its own stream over the byte array and carries
                        // the built file name. Disposing the message also disposes the attachment.
                        Attachment attachment = new Attachment(new MemoryStream(cvsData), NomeCompleto);

                        mail.Attachments.Add(attachment);

                        mail.Body = body;
                        // Send is synchronous, and SMTP failures throw into the catch.
                        smtpClient.Send(mail);
                    }
                }
                catch (Exception Exc)
                {
                    logger.Error("CvsEmail - Execute "+ Exc.Message);
                }                
            }
        }
    }
}
