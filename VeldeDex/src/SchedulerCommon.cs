/*
 * Owns one Quartz scheduler, started at construction, and fills it from a local SQLite database.
 * Each active row of the MAIN table becomes one trigger and one job, with the row's columns mapped
 * onto the job data keys that the job classes read. Load clears the scheduler before reading, so
 * calling it again replaces the whole schedule instead of adding to it. The UPD table acts as a
 * refresh flag: SetToRefresh writes a row and NeedRefersh reports and consumes it. Shutdown ends
 * the scheduler, after which Clear does nothing.
 */
using Quartz;
using Quartz.Impl;
using System;
using System.IO;
using System.Linq;
using System.Text;
using log4net;


namespace VeldeDex
{
    public class SchedulerCommon
    {
        private StdSchedulerFactory schedFact;
        /// <summary>
        /// Created in the constructor and used for the life of the object; every job is scheduled
        /// on this single instance.
        /// </summary>
        private IScheduler sched;
        private static ILog logger = LogManager.GetLogger(typeof(SchedulerCommon).Name);
        
        /// <summary>
        /// Finds the 32-bit program files folder. A 64-bit process (8-byte pointers), or a 32-bit
        /// process on 64-bit Windows where PROCESSOR_ARCHITEW6432 is set, reads ProgramFiles(x86);
        /// otherwise ProgramFiles is that folder.
        /// </summary>
        private static string ProgramFilesx86()
        {
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }
        /// <summary>
        /// The constructor replaces this initial value with a path under the folder that
        /// ProgramFilesx86 returns.
        /// </summary>
        private string ConnectionString = @"Data Source=C:\Program Files (x86)\2BitSchedulerDB\scheduler.db;Version=3;";


        public SchedulerCommon()
        {
            string dbPath = $@"{ProgramFilesx86()}\2BitSchedulerDB\scheduler.db";
            ConnectionString = string.Format(@"Data Source={0};Version=3;", dbPath);

            schedFact = new StdSchedulerFactory();
            // This blocks until the scheduler exists. Starting it at once means each job fires as
            // soon as its trigger comes due after scheduling.
            sched = schedFact.GetScheduler().GetAwaiter().GetResult();
            sched.Start();
        }
        public void Clear()
        {
            if (!sched.IsShutdown)
            {
                sched.Clear().GetAwaiter().GetResult();
            }

        }

        public void Shutdown()
        {
            sched.Shutdown().GetAwaiter().GetResult();
        }


        public void Load(bool run_as_service, bool run_at_boot)
        {
            try
            {
                // Clearing first removes all jobs and triggers, so a reload does not clash with
                // the job{ID} and evento{ID} names already registered.
                sched.Clear().GetAwaiter().GetResult();
                using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(ConnectionString))
                {
                    // Rows must match the run mode and be active, and Type 2 rows are left out
                    // when run_at_boot is false. For run_as_service true and run_at_boot false,
                    // the query is SELECT * from MAIN WHERE Service = 1 AND Type <> 2 AND Attivo =
                    // 1.
                    string chesql = "SELECT * from MAIN WHERE Service = " + (run_as_service ? "1" : "0") + " " + 
                        (run_at_boot ? string.Empty : "AND Type <> 2") + " AND Attivo = 1";

                    conn.Open();
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(chesql, conn))
                    using (System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Rows are scheduled one at a time. An exception from any row stops the
                        // loop and is logged below, and the rows scheduled before it stay
                        // scheduled.
                        while (reader.Read())
                        {
                            CreaEvento(Convert.ToInt32(reader["Type"]), Convert.ToInt32(reader["Attivita"]), reader);
                        }
                    }

                }
            }
            catch (Exception exc)
            {
                logger.Error("SchedulerCommon - Load -> " + exc.Message);                
            }
        }

        /// <summary>
        /// Builds the trigger from tipoEvento (0 is cron on chosen weekdays, 1 a fixed repeating
        /// interval, 2 a single run after a delay) and the job from tipoAttivita, then schedules
        /// the two together. The names job{ID} and evento{ID} use the row ID, so IDs must be unique
        /// across the loaded rows.
        /// </summary>
        private void CreaEvento(int tipoEvento, int tipoAttivita, System.Data.SQLite.SQLiteDataReader reader)
        {
            // These default objects stay in place when a type value matches no case below.
            ITrigger trigger = new Quartz.Impl.Triggers.CalendarIntervalTriggerImpl();
            IJobDetail job = new Quartz.Impl.JobDetailImpl();            

            #region Gestione eventi
            switch (tipoEvento)
            {
                case 0:
                    string week = WeekString(reader["Week"].ToString());
                    // A row with no weekday selected is skipped, and nothing is scheduled for it.
                    if (string.IsNullOrEmpty(week))
                        return;

                    // Quartz cron fields are second, minute, hour, day of month, month, day of
                    // week and year. Secondo 0, Minuto 30, Ora 8 and days MON to FRI give 0 30 8 ?
                    // * MON,TUE,WED,THU,FRI *, which fires at 08:30:00 on those days.
                    string Evento = string.Format("{0} {1} {2} ? * {3} *", reader["Secondo"], reader["Minuto"], reader["Ora"], week);
                    trigger = TriggerBuilder.Create().WithIdentity(string.Format("evento{0}", reader["ID"])).WithCronSchedule(Evento).Build();
                    break;
                case 1:
                    // The interval is in seconds: Ora 1, Minuto 30, Secondo 0 gives 3600 + 1800 +
                    // 0 = 5400. The job then runs at load time and every 90 minutes after.
                    int time = Convert.ToInt16(reader["Ora"]) * 60 * 60 + Convert.ToInt16(reader["Minuto"]) * 60 + Convert.ToInt16(reader["Secondo"]);
                    trigger = TriggerBuilder.Create()
                        .WithIdentity(string.Format("evento{0}", reader["ID"]))
                        .StartNow()
                        .WithSimpleSchedule(x => x
                            .WithIntervalInSeconds(time)
                            .RepeatForever())
                        .Build();
                    break;
                case 2:
                    DateTimeOffset today = DateTimeOffset.Now;
                    // The delay counts from the moment Load runs, not from midnight. Ora 0, Minuto
                    // 5, Secondo 0 fires once 300 seconds after loading, and each new Load
                    // schedules it again.
                    var seconds = Convert.ToInt16(reader["Ora"]) * 60 * 60 + Convert.ToInt16(reader["Minuto"]) * 60 + Convert.ToInt16(reader["Secondo"]);
                    today= today.AddSeconds(seconds);                                        
                    trigger = TriggerBuilder.Create()
                        .WithIdentity(string.Format("evento{0}", reader["ID"]))
                        .StartAt(today)
                        .Build();
                    break;
            }
            #endregion

            #region Gestione Attività
            // Each case copies the row's Parametro columns, in order, onto the job data keys that
            // the chosen job class reads back in Execute. Renaming a key means changing both
            // sides.
            switch (tipoAttivita)
            {
                case 0:
                    job = JobBuilder.Create<AppExe>()
                        .WithIdentity(string.Format("job{0}", reader["ID"]))
                        .UsingJobData("tbExePercorsoProcesso", reader["Parametro"].ToString())
                        .UsingJobData("tbExeParametri", reader["Parametro2"].ToString())
                        .Build();
                    break;
                case 1:
                    job = JobBuilder.Create<RunTsql>()
                    .WithIdentity(string.Format("job{0}", reader["ID"]))
                    .UsingJobData("tbSQLIstanza", reader["Parametro"].ToString())
                    .UsingJobData("tbSQLDatabase", reader["Parametro2"].ToString())
                    .UsingJobData("tbSQLUser", reader["Parametro3"].ToString())
                    .UsingJobData("tbSQLPassword", reader["Parametro4"].ToString())
                    .UsingJobData("tbSQLTSQL", reader["Parametro5"].ToString())
                    .Build();
                    break;
                case 2:
                    job = JobBuilder.Create<SendSms>()
                    .WithIdentity(string.Format("job{0}", reader["ID"]))
                    .UsingJobData("tbSMSIstanza", reader["Parametro"].ToString())
                    .UsingJobData("tbSMSDatabase", reader["Parametro2"].ToString())
                    .UsingJobData("tbSMSUserSQL", reader["Parametro3"].ToString())
                    .UsingJobData("tbSMSPasswordSQL", reader["Parametro4"].ToString())
                    .UsingJobData("tbSMSListID", reader["Parametro5"].ToString())
                    .UsingJobData("tbSMSUser", reader["Parametro6"].ToString())
                    .UsingJobData("tbSMSPassword", reader["Parametro7"].ToString())
                    .UsingJobData("tbSMSFrom", reader["Parametro8"].ToString())
                    .UsingJobData("tbSMSSubject", reader["Parametro9"].ToString())
                    .UsingJobData("tbSMSConsoleId", reader["Parametro10"].ToString())
                    .Build();
                    break;
                case 3:
                    // Parametro12 is passed as text, and CvsFtp selects SFTP only when it reads
                    // exactly True.
                    job = JobBuilder.Create<CvsFtp>()
                    .WithIdentity(string.Format("job{0}", reader["ID"]))
                    .UsingJobData("tbFTPSQLIstanza", reader["Parametro"].ToString())
                    .UsingJobData("tbFTPSQLDatabase", reader["Parametro2"].ToString())
                    .UsingJobData("tbFTPSQLUser", reader["Parametro3"].ToString())
                    .UsingJobData("tbFTPSQLPassword", reader["Parametro4"].ToString())
                    .UsingJobData("tbFTPSQLTSQL", reader["Parametro5"].ToString())
                    .UsingJobData("tbFTPServer", reader["Parametro6"].ToString())
                    .UsingJobData("tbFTPUser", reader["Parametro7"].ToString())
                    .UsingJobData("tbFTPPassword", reader["Parametro8"].ToString())
                    .UsingJobData("tbFTPPath", reader["Parametro9"].ToString())
                    .UsingJobData("tbFTPNomeFile", reader["Parametro10"].ToString())
                    .UsingJobData("tbFTPCarattereDivisore", reader["Parametro11"].ToString())
                    .UsingJobData("ckSFTP", reader["Parametro12"].ToString())
                    .UsingJobData("nSFTPPort", reader["Parametro13"].ToString())
                    .UsingJobData("tbSshHostKeyFingerprint", reader["Parametro14"].ToString())
                    .Build();
                    break;
                case 4:
                    // Unlike the other flags, Parametro7 becomes a boolean here, true only for the
                    // text 1, and ImportExportXML reads it with GetBoolean.
                    job = JobBuilder.Create<ImportExportXML>()
                        .WithIdentity(string.Format("job{0}", reader["ID"]))
                        .UsingJobData("tbXMLSQLIstanza", reader["Parametro"].ToString())
                        .UsingJobData("tbXMLSQLDatabase", reader["Parametro2"].ToString())
                        .UsingJobData("tbXMLSQLUser", reader["Parametro3"].ToString())
                        .UsingJobData("tbXMLSQLPassword", reader["Parametro4"].ToString())
                        .UsingJobData("tbXMLPercorsoFileXml", reader["Parametro5"].ToString())
                        .UsingJobData("tbXMLIDGruppoDatiUlteriori", reader["Parametro6"].ToString())
                        .UsingJobData("ckbGestioneVariantiAttiva", reader["Parametro7"].ToString()== "1")
                        .Build();
                        break;
                case 5:
                    // Parametro16 stays text, and CvsEmail enables SSL only for exactly True.
                    job = JobBuilder.Create<CvsEmail>()
                        .WithIdentity(string.Format("job{0}", reader["ID"]))
                        .UsingJobData("tbEMAILSQLIstanza", reader["Parametro"].ToString())
                        .UsingJobData("tbEMAILSQLDatabase", reader["Parametro2"].ToString())
                        .UsingJobData("tbEMAILSQLUser", reader["Parametro3"].ToString())
                        .UsingJobData("tbEMAILSQLPassword", reader["Parametro4"].ToString())
                        .UsingJobData("tbEMAILSQLTSQL", reader["Parametro5"].ToString())
                        .UsingJobData("tbHost", reader["Parametro6"].ToString())
                        .UsingJobData("tbPort", reader["Parametro7"].ToString())
                        .UsingJobData("tbUsername", reader["Parametro8"].ToString())
                        .UsingJobData("tbPassword", reader["Parametro9"].ToString())
                        .UsingJobData("tbFrom", reader["Parametro10"].ToString())
                        .UsingJobData("tbTo", reader["Parametro11"].ToString())
                        .UsingJobData("tbSubject", reader["Parametro12"].ToString())
                        .UsingJobData("tbCorpo", reader["Parametro13"].ToString())
                        .UsingJobData("tbSeparatore", reader["Parametro14"].ToString())
                        .UsingJobData("tbNomeFile", reader["Parametro15"].ToString())
                        .UsingJobData("ckSSL", reader["Parametro16"].ToString())
                        .Build();
                    break;
            }
            #endregion

            // Registers the job and its trigger in one call. It throws if either name is already
            // present, which the Clear at the start of Load prevents on reload.
            sched.ScheduleJob(job, trigger).GetAwaiter().GetResult();
        }
        

        /// <summary>
        /// Turns a seven-character day mask into a cron day list, where index 0 is Sunday, index 6
        /// is Saturday and 1 means selected; 1000001 gives SUN,SAT. The trailing comma is cut off,
        /// and an all-zero mask gives an empty string. A mask shorter than seven characters throws,
        /// and Load's catch logs it.
        /// </summary>
        private string WeekString(string week)
        {
            StringBuilder sb = new StringBuilder();
            if (week[0] == '1') sb.Append("SUN,");
            if (week[1] == '1') sb.Append("MON,");
            if (week[2] == '1') sb.Append("TUE,");
            if (week[3] == '1') sb.Append("WED,");
            if (week[4] == '1') sb.Append("THU,");
            if (week[5] == '1') sb.Append("FRI,");
            if (week[6] == '1') sb.Append("SAT,");

            if (sb.Length > 0)
                return sb.ToString().Substring(0, sb.Length - 1);
            else
                return string.Empty;
        }

        /// <summary>
        /// Raises the refresh flag by adding a row to UPD. Repeated calls add more rows, and
        /// NeedRefersh consumes them all at once.
        /// </summary>
        public void SetToRefresh()
        {
            using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(ConnectionString))
            {
                string cheSql = String.Format("INSERT INTO UPD (Status) VALUES (1)");
                conn.Open();
                using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(cheSql, conn))
                {
                    command.ExecuteNonQuery();
                }
                conn.Close();
            }
        }


        /// <summary>
        /// Reports whether any UPD row exists and, if one does, deletes every row. After one or
        /// more SetToRefresh calls, the first check returns true and later checks return false
        /// until the flag is raised again.
        /// </summary>
        public bool NeedRefersh()
        {
            object res = null;
            bool rtn = false;

            using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(ConnectionString))
            {
                string cheSql = String.Format("SELECT * from UPD");
                conn.Open();
                using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(cheSql, conn))
                {
                    // ExecuteScalar returns the first column of the first row, or null when UPD is
                    // empty.
                    res = command.ExecuteScalar();
                }
                conn.Close();
            }

            using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(ConnectionString))
            {

                if (res != null)
                {
                    string cheSql = String.Format("DELETE from UPD");
                    using (System.Data.SQLite.SQLiteCommand command2 = new System.Data.SQLite.SQLiteCommand(cheSql, conn))
                    {
                        conn.Open();
                        command2.ExecuteNonQuery();
                        conn.Close();
                        rtn = true;
                    }
                }
            }

            return rtn;
        }
    }
}
