/*
 * Scheduled job that runs a SQL query, writes the result as delimited text with a header row, and
 * uploads it as a .csv file. The upload uses plain FTP, or, when the SFTP flag is "True", the
 * DUE_SFTP component through a temporary local file. All settings arrive as strings in the job
 * data. The query, the text build and the upload share one try block, so failures are logged by
 * message and not rethrown.
 */
using Quartz;
using System;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using log4net;

namespace VeldeDex
{
    public class CvsFtp : IJob
    {
        private static ILog logger = LogManager.GetLogger(typeof(CvsFtp).Name);

        public async Task Execute(IJobExecutionContext context)
        {
            var dataMap = context.JobDetail.JobDataMap;

            string Istanza = dataMap.GetString("tbFTPSQLIstanza");
            string Database = dataMap.GetString("tbFTPSQLDatabase");
            string User = dataMap.GetString("tbFTPSQLUser");
            string Password = dataMap.GetString("tbFTPSQLPassword");

            string Tsql = dataMap.GetString("tbFTPSQLTSQL");

            string FTPServer = dataMap.GetString("tbFTPServer");
            string FTPUser = dataMap.GetString("tbFTPUser");
            string FTPPassword = dataMap.GetString("tbFTPPassword");
            string Path = dataMap.GetString("tbFTPPath");
            string nomeFile = dataMap.GetString("tbFTPNomeFile");
            // The separator is written between fields only, never after the last field on a line.
            string separatore = dataMap.GetString("tbFTPCarattereDivisore");

            string Sftp = dataMap.GetString("ckSFTP");
            string SftpPort = dataMap.GetString("nSFTPPort");
            string SshHostKeyFingerprint = dataMap.GetString("tbSshHostKeyFingerprint");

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
                    cn.Close();
                    MemoryStream memStream = new System.IO.MemoryStream();
                    StreamWriter SW = new System.IO.StreamWriter(memStream);
                    // Output is a header of column names, then one line per row. DB nulls become
                    // empty fields, so columns A and B with separator ; and a row (1, NULL) give
                    // A;B and then 1;.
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
                            if(!Convert.IsDBNull(_row[i])) SW.Write(_row[i].ToString());
                            if (i < nColCount - 1) SW.Write(separatore);
                        }
                        SW.Write(SW.NewLine);
                    }

                    // Closing flushes the writer into the memory stream, and ToArray still works
                    // once a MemoryStream is closed.
                    SW.Close();

                    byte[] cvsData= memStream.ToArray();

                    if(string.IsNullOrEmpty(nomeFile))
                    {
                        // Without a template, the name is the sortable timestamp in the shape
                        // yyyy_MM_ddTHH_mm_ss.
                        nomeFile=DateTime.Now.ToString("s").Replace(":", "_").Replace("-", "_");
                    }
                    else
                    {
                        // Same order rule as the mail job: the first <mm> takes the month, and a
                        // later <mm> the minutes.
                        nomeFile = nomeFile.Replace("<yyyy>", DateTime.Now.ToString("yyy"));
                        nomeFile = new System.Text.RegularExpressions.Regex("<mm>").Replace(nomeFile, DateTime.Now.ToString("MM"), 1);
                        nomeFile = nomeFile.Replace("<dd>", DateTime.Now.ToString("dd"));
                        nomeFile = nomeFile.Replace("<hh>", DateTime.Now.ToString("HH"));
                        nomeFile = nomeFile.Replace("<mm>", DateTime.Now.ToString("mm"));
                    }
                    // Only the exact text "True" selects SFTP. Any other value, including "true"
                    // or an empty string, uses plain FTP.
                    if (Sftp== "True")
                    {
                        DUE_SFTP.IDUE_SFTP due_sftp = new DUE_SFTP.DUE_SFTP();
                        // A port that is not numeric throws here, before any local file is
                        // written.
                        due_sftp.InitSFTP(FTPServer, FTPUser, FTPPassword, Convert.ToInt32(SftpPort), SshHostKeyFingerprint, "./SFTP.log");

                        string strPercorsoCorrente = "Temp";
                        // The file goes under a Temp folder relative to the current working
                        // directory, for example .\Temp\report.csv. CreateDirectory does nothing
                        // when the folder already exists.
                        string strNomeCompleto = ".\\"+ strPercorsoCorrente + "\\" + nomeFile + ".csv";

                        Directory.CreateDirectory(strPercorsoCorrente);
                        File.WriteAllBytes(strNomeCompleto, cvsData);

                        // A failed upload logs the error text as an error, and the temporary file
                        // is still deleted.
                        if (due_sftp.UploadFile(Path, strNomeCompleto))
                        {
                            logger.Info("CvsSFTP - Upload FTO OK.");
                        }
                        else
                        {
                            logger.Error(due_sftp.GetErrorDescription());
                        }
                        if (File.Exists(strNomeCompleto))
                        {
                            File.Delete(strNomeCompleto);
                        }
                    }
                    else
                    {
                        // Path is placed right after the server name and before the slash, so it
                        // needs a leading slash of its own. An empty Path gives the server
                        // followed directly by /name.csv.
                        FtpWebRequest requestFileFtp = (FtpWebRequest)WebRequest.Create($"ftp://{FTPServer}{Path}/{nomeFile}.csv");
                        requestFileFtp.Method = WebRequestMethods.Ftp.UploadFile;
                        requestFileFtp.Credentials = new NetworkCredential(FTPUser, FTPPassword);
                        // The whole buffer is sent in one write, with its length declared up
                        // front.
                        requestFileFtp.ContentLength = cvsData.Length;
                        using (Stream ftpStream = requestFileFtp.GetRequestStream())
                        {
                            ftpStream.Write(cvsData, 0, cvsData.Length);
                            ftpStream.Close();
                        }
                        // GetResponse completes the transfer. An error reply from the server
                        // throws WebException, which the catch logs, so the success line is
                        // reached only after a completed upload.
                        WebResponse response = requestFileFtp.GetResponse();
                        response.Close();
                        logger.Info("CvsFtp - Upload FTO OK.");
                    }
                }
                catch (Exception Exc)
                {
                    logger.Error("CvsFtp - Execute "+ Exc.Message);
                }
            }
        }
    }
}
