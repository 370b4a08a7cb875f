using log4net.Appender;
using log4net.Config;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VeldeDex;

// The jobs share one Quartz scheduler per process, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The settings database, the SQL catalogs and the log that the tests run the jobs with; the
    /// servers are the ones stubs/servers.sh starts.
    /// </summary>
    static class Support
    {
        public const string SqlServer = "127.0.0.1,14330", SqlUser = "sched", SqlPassword = "sched-pw";
        public static readonly string Servers = Environment.GetEnvironmentVariable("SERVERS_DIR") ?? "/tmp/scheduler-servers";
        private static readonly MemoryAppender log = new MemoryAppender();

        static Support()
        {
            BasicConfigurator.Configure(log);
        }

        /// <summary>A new folder with an empty scheduler.db, where the next SchedulerCommon looks.</summary>
        public static string NewSettings()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "2BitSchedulerDB")).Parent.FullName;
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", dir);
            Settings(dir, File.ReadAllText(SqlFile("scheduler.sql")));
            log.Clear();
            return dir;
        }

        public static string SqlFile(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "sql", name);
        }

        public static void Settings(string dir, string sql)
        {
            using (SQLiteConnection cn = new SQLiteConnection($"Data Source={dir}/2BitSchedulerDB/scheduler.db;Version=3;"))
            {
                cn.Open();
                new SQLiteCommand(sql, cn).ExecuteNonQuery();
            }
        }

        /// <summary>Adds an active task of the given timing; parametri go to Parametro, Parametro2...</summary>
        public static void Task(string dir, int id, int type, int attivita, int secondo, params string[] parametri)
        {
            using (SQLiteConnection cn = new SQLiteConnection($"Data Source={dir}/2BitSchedulerDB/scheduler.db;Version=3;"))
            {
                string columns = string.Concat(parametri.Select((p, i) => ", Parametro" + (i == 0 ? "" : (i + 1).ToString())));
                string values = string.Concat(parametri.Select((p, i) => ", @p" + i));
                SQLiteCommand cmd = new SQLiteCommand($"INSERT INTO MAIN (ID, Type, Attivita, Secondo{columns}) VALUES ({id}, {type}, {attivita}, {secondo}{values})", cn);
                for (int i = 0; i < parametri.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, parametri[i]);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Adds a one-off task that runs as soon as the boot tasks are loaded.</summary>
        public static void Once(string dir, int id, int attivita, params string[] parametri)
        {
            Task(dir, id, 2, attivita, 0, parametri);
        }

        /// <summary>Loads the tasks as the service's boot scheduler does.</summary>
        public static void RunAtBoot()
        {
            new SchedulerCommon().Load(true, true);
        }

        public static bool WaitFor(Func<bool> done, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>True when a message, or the exception logged with it, holds the text.</summary>
        public static bool Logged(string text)
        {
            return log.GetEvents().Any(e => (e.RenderedMessage + e.ExceptionObject).Contains(text));
        }

        /// <summary>A new catalog on the SQL Server stand-in, set up by the given batches.</summary>
        public static string Catalog(params string[] batches)
        {
            string name = "c" + Guid.NewGuid().ToString("N");
            foreach (string batch in batches)
                Sql(name, batch);
            return name;
        }

        public static DataTable Sql(string catalog, string sql)
        {
            DataTable result = new DataTable();
            using (SqlConnection cn = new SqlConnection($"Data Source={SqlServer};Initial Catalog={catalog};User ID={SqlUser};Password={SqlPassword}"))
            {
                new SqlDataAdapter(sql, cn).Fill(result);
            }
            return result;
        }

        /// <summary>The first column of a query's rows, joined by commas.</summary>
        public static string Column(string catalog, string sql)
        {
            return string.Join(",", Sql(catalog, sql).Rows.Cast<DataRow>().Select(r => r[0]));
        }
    }
}
