/*
 * Scheduled job that executes a configured T-SQL batch inside one transaction, committing on
 * success and logging and rolling back on failure.
 */
using Quartz;
using System;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using log4net;

namespace VeldeDex
{
    public class RunTsql : IJob
    {
        private static ILog logger = LogManager.GetLogger(typeof(RunTsql).Name);

        public async Task Execute(IJobExecutionContext context)
        {
            var dataMap = context.JobDetail.JobDataMap;

            string Istanza= dataMap.GetString("tbSQLIstanza");
            string Database = dataMap.GetString("tbSQLDatabase");
            string User = dataMap.GetString("tbSQLUser");
            string Password = dataMap.GetString("tbSQLPassword");
            string Tsql = dataMap.GetString("tbSQLTSQL");


            using (SqlConnection cn = new SqlConnection($"Data Source={Istanza};Initial Catalog={Database};Persist Security Info=True;User ID={User};Password={Password}"))
            {
                // Opening the connection and starting the transaction happen before the try. A
                // failure at this point is not logged by this job and propagates out of Execute.
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                SqlTransaction sqlTran = cn.BeginTransaction("Transaction");
                cmd.Connection = cn;
                cmd.Transaction = sqlTran;

                try
                {
                    // The batch keeps the default command timeout, unlike the export jobs, which
                    // set zero.
                    cmd.CommandText = Tsql;
                    cmd.ExecuteNonQuery();
                    sqlTran.Commit();
                    System.Console.WriteLine("OK");
                }
                catch (Exception Exc)
                {
                    logger.Error("RunTSql - Execute -> "+Exc.Message);
                    // Rollback can itself throw, for example on a broken connection. That error is
                    // caught so that nothing escapes the job from here.
                    try
                    {
                        sqlTran.Rollback();
                    }
                    catch (Exception)
                    {
                         logger.Error("RUNTSql - Execute -> " + Exc.Message);
                    }
                }
            }
        }
    }
}
