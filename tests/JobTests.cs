/*
 * Integration tests for the database-driven jobs. Each test builds a fresh settings database and
 * catalogs through Support, adds one-off tasks whose attivita argument selects the job named in
 * the test, and loads them with RunAtBoot. The jobs run in the background, so the tests poll with
 * WaitFor until files, rows or log lines appear. Most tests pair a working task with failing ones
 * and check both the effect and the logged error. Task parameters are positional, so their order
 * must match what each job reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.Support;

namespace Tests
{
    /// <summary>The jobs that work on a SQL Server database, each run as a boot task.</summary>
    public class JobTests
    {
        /// <summary>
        /// Ordering by Codice keeps the CSV row order fixed for the exact comparisons.
        /// </summary>
        private const string Query = "SELECT * FROM T ORDER BY Codice";
        /// <summary>
        /// The trailing empty element makes the text end with a newline. Row A's NULL Nota appears
        /// as an empty last field, "A;1;".
        /// </summary>
        private static readonly string Csv = string.Join(Environment.NewLine, "Codice;Qta;Nota", "A;1;", "B;2;x", "");

        private static string Table()
        {
            // Holds the same two rows that Csv expects.
            return Catalog("CREATE TABLE T (Codice NVARCHAR(10), Qta INT, Nota NVARCHAR(10)); INSERT INTO T VALUES ('A', 1, NULL), ('B', 2, 'x')");
        }

        [Fact]
        public void RunTsqlCommitsABatchRollsBackAFailingOneAndFailsOnAWrongPassword()
        {
            string dir = NewSettings();
            string db = Catalog("CREATE TABLE T (A INT)");
            // Both inserts should commit.
            Once(dir, 1, 1, SqlServer, db, SqlUser, SqlPassword, "INSERT INTO T VALUES (1); INSERT INTO T VALUES (2)");
            // The failing second insert should also undo the first one, so the 3 never stays.
            Once(dir, 2, 1, SqlServer, db, SqlUser, SqlPassword, "INSERT INTO T VALUES (3); INSERT INTO Missing VALUES (4)");
            Once(dir, 3, 1, SqlServer, db, SqlUser, "wrong", "INSERT INTO T VALUES (5)");
            RunAtBoot();
            // The failing batch is expected both to log its error and to let an exception reach
            // the scheduler.
            Assert.True(WaitFor(() => Logged("RunTSql - Execute -> no such table: Missing") && Logged("threw an unhandled Exception")
                && Column(db, "SELECT COUNT(*) FROM T") == "2"));
            Assert.True(Logged("Login failed for user 'sched'"));
            // Only the first batch's rows remain: the second rolled back and the third never
            // connected.
            Assert.Equal("1,2", Column(db, "SELECT A FROM T ORDER BY A"));
        }

        [Fact]
        public void CvsFtpUploadsTheQueryByFtpAndBySftpAndRefusesAWrongHostKey()
        {
            string dir = NewSettings();
            string db = Table();
            // A unique folder per run keeps files left by other runs out of the counts.
            string folder = Guid.NewGuid().ToString("N"), ftp = Path.Combine(Servers, "ftp", folder);
            Directory.CreateDirectory(Path.Combine(ftp, "byTime"));
            string fingerprint = File.ReadAllText(Path.Combine(Servers, "fingerprint")).Trim();
            Once(dir, 1, 3, SqlServer, db, SqlUser, SqlPassword, Query, "127.0.0.1:2121", "ftpuser", "ftppw", "/" + folder, "T_<yyyy><mm><dd><hh><mm>", ";", "False");
            Once(dir, 2, 3, SqlServer, db, SqlUser, SqlPassword, Query, "127.0.0.1:2121", "ftpuser", "ftppw", "/" + folder + "/byTime", "", ";", "False");
            Once(dir, 3, 3, SqlServer, db, SqlUser, SqlPassword, Query, "127.0.0.1", "sftpuser", "sftppw", "/home/sftpuser", folder, ";", "True", "2222", fingerprint);
            // A fingerprint that cannot match must refuse the server, so no file arrives and the
            // SFTP error is logged.
            Once(dir, 4, 3, SqlServer, db, SqlUser, SqlPassword, Query, "127.0.0.1", "sftpuser", "sftppw", "/home/sftpuser", folder + "bad", ";", "True", "2222", "SHA256:x");
            DateTime start = DateTime.Now;
            RunAtBoot();

            string sftp = $"/home/sftpuser/{folder}.csv";
            Assert.True(WaitFor(() => Directory.GetFiles(ftp).Length == 1 && File.Exists(sftp) && Directory.GetFiles(Path.Combine(ftp, "byTime")).Length == 1
                && Logged("DUE_SFTP - UploadFile")));
            string named = Directory.GetFiles(ftp)[0];
            // Both the start time and the current time are accepted, so a minute boundary crossed
            // during the run still matches.
            Assert.Contains(Path.GetFileName(named), new[] { start, DateTime.Now }.Select(t => "T_" + t.ToString("yyyyMMddHHmm") + ".csv"));
            // The local copy in Temp, relative to the working directory, must be removed after the
            // upload.
            Assert.True(WaitFor(() => !File.Exists($"Temp/{folder}.csv")));
            Assert.Equal(Csv, File.ReadAllText(named));
            Assert.Equal(Csv, File.ReadAllText(sftp));
            Assert.Matches(@"/\d{4}_\d\d_\d\dT\d\d_\d\d_\d\d\.csv$", Directory.GetFiles(Path.Combine(ftp, "byTime"))[0]);
            Assert.False(File.Exists($"/home/sftpuser/{folder}bad.csv"));
        }

        [Fact]
        public void CvsEmailMailsTheQueryAsAttachmentAndLogsABadPort()
        {
            string dir = NewSettings();
            string db = Table();
            string subject = Guid.NewGuid().ToString("N");
            Once(dir, 1, 5, SqlServer, db, SqlUser, SqlPassword, Query, "127.0.0.1", "2525", "user", "pw", "from@example.com", "to@example.com", subject, "The report", ";", "report", "False");
            // A port that is not a number must make the job log an error.
            Once(dir, 2, 5, SqlServer, db, SqlUser, SqlPassword, Query, "127.0.0.1", "port", "user", "pw", "from@example.com", "to@example.com", "x", "x", ";", "x", "False");
            RunAtBoot();
            string mail = null;
            // The random subject picks out this test's mail among any already delivered.
            Assert.True(WaitFor(() => (mail = Directory.GetFiles(Path.Combine(Servers, "mail", "new")).Select(File.ReadAllText)
                .FirstOrDefault(m => m.Contains(subject))) != null && Logged("CvsEmail - Execute")));
            Assert.Contains("The report", mail);
            Assert.Contains("report.csv", mail);
            // The attachment must carry exactly the expected CSV bytes, encoded in Base64.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(Csv)), mail);
        }

        [Fact]
        public void ImportExportXMLImportsArticlesAndExportsPendingOrders()
        {
            string dir = NewSettings();
            // The third folder has no Articoli.xml, so its import fails.
            string withVariants = NewFolder(true), withoutVariants = NewFolder(true), withoutFile = NewFolder(false);
            // Each catalog starts with an old article A1 and variant OLD, pending order 1 and
            // already-exported order 2 with one line each.
            Func<string> shop = () => Catalog(File.ReadAllText(SqlFile("importexportxml.sql")),
                "INSERT INTO Articoli VALUES ('A1', 'Old', 1); INSERT INTO Varianti VALUES ('A1', 'OLD', 'Old')",
                "INSERT INTO Ordini (ID, Cliente, Data, Esportato) VALUES (1, 'Rossi', '2026-12-01', 0), (2, 'Bianchi', '2026-12-02', 1)",
                "INSERT INTO OrdiniRighe VALUES (1, 'A1', 3, 12.5), (2, 'A2', 1, 99)");
            string db1 = shop(), db2 = shop(), db3 = shop();
            // The parameters are the folder, extra-data group "7" and the variants flag.
            Once(dir, 1, 4, SqlServer, db1, SqlUser, SqlPassword, withVariants, "7", "1");
            Once(dir, 2, 4, SqlServer, db2, SqlUser, SqlPassword, withoutVariants, "7", "0");
            Once(dir, 3, 4, SqlServer, db3, SqlUser, SqlPassword, withoutFile, "7", "1");
            RunAtBoot();

            Func<string, string[]> exported = folder => Directory.GetFiles(folder, "Ordini_*.xml");
            Assert.True(WaitFor(() => exported(withVariants).Length == 1 && exported(withoutVariants).Length == 1 && Logged("ImportExportXML - Execute")));
            Assert.Matches(@"Ordini_\d{14}\.xml$", exported(withVariants)[0]);
            string xml = File.ReadAllText(exported(withVariants)[0]);
            // The attributes follow column order and leave out Esportato.
            Assert.Contains("<Ordine ID=\"1\" Cliente=\"Rossi\" Data=\"2026-12-01\">", xml);
            Assert.Contains("<Riga IDOrdine=\"1\" CodiceArticolo=\"A1\" Quantita=\"3\" Prezzo=\"12.5\" />", xml);
            // Order 2 was already exported, so it must not appear.
            Assert.DoesNotContain("Bianchi", xml);
            Assert.Equal("1,1", Column(db1, "SELECT Esportato FROM Ordini ORDER BY ID"));
            Assert.Equal("Sedia,Tavolo", Column(db1, "SELECT Descrizione FROM Articoli ORDER BY Codice"));
            // The file's two variants replace OLD.
            Assert.Equal("A1-B,A1-R", Column(db1, "SELECT Codice FROM Varianti ORDER BY Codice"));
            // The import writes the single Dato of A1 into group 7.
            Assert.Equal("A1 7 Peso 4", Column(db1, "SELECT CodiceArticolo || ' ' || IDGruppo || ' ' || Nome || ' ' || Valore FROM DatiUlteriori"));
            // With variants off, OLD survives while the articles are still updated.
            Assert.Equal("OLD", Column(db2, "SELECT Codice FROM Varianti"));
            Assert.Equal("Sedia,Tavolo", Column(db2, "SELECT Descrizione FROM Articoli ORDER BY Codice"));
            Assert.Empty(exported(withoutFile));
            // When the import throws, no export runs and order 1 stays pending.
            Assert.Equal("0,1", Column(db3, "SELECT Esportato FROM Ordini ORDER BY ID"));
        }

        /// <summary>
        /// A1 has two variants and one Dato; A2 has neither, which checks the empty loops.
        /// </summary>
        private static string NewFolder(bool articoli)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            if (articoli)
                File.WriteAllText(Path.Combine(folder, "Articoli.xml"), @"<Articoli>
  <Articolo Codice=""A1"" Descrizione=""Sedia"" Prezzo=""12.50""><Variante Codice=""A1-R"" Descrizione=""Rossa""/><Variante Codice=""A1-B"" Descrizione=""Blu""/><Dato Nome=""Peso"" Valore=""4""/></Articolo>
  <Articolo Codice=""A2"" Descrizione=""Tavolo"" Prezzo=""99""/>
</Articoli>");
            return folder;
        }

        [Fact]
        public void SendSmsSendsTheListThroughTheGatewayAndLogsARefusal()
        {
            string dir = NewSettings();
            // Only list 1's two numbers should be sent; list 2's number must not be.
            string db = Catalog(File.ReadAllText(SqlFile("sms.sql")), "INSERT INTO ListeSMS VALUES (1, '+39001'), (1, '+39002'), (2, '+39003')");
            string text = Guid.NewGuid().ToString("N");
            Once(dir, 1, 2, SqlServer, db, SqlUser, SqlPassword, "1", "smsuser", "smspw", "Shop", text, "console1");
            Once(dir, 2, 2, SqlServer, db, SqlUser, SqlPassword, "1", "smsuser", "wrong", "Shop", text + "bad", "console1");
            RunAtBoot();
            string file = Path.Combine(Servers, "sms.txt");
            // The refused task's text contains the good text as a prefix, so requiring exactly two
            // lines also proves no refused message was recorded.
            Func<string[]> sent = () => File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Contains(text)).ToArray() : new string[0];
            Assert.True(WaitFor(() => sent().Length == 2 && Logged("SendSms - Execute -> ")));
            // The gateway records from, to and text separated by tabs; sorting removes any
            // dependence on send order.
            Assert.Equal(new[] { $"Shop\t+39001\t{text}", $"Shop\t+39002\t{text}" }, sent().OrderBy(l => l));
        }
    }
}
