/*
 * Tests for the scheduling service. The first runs the real service under mono-service as a child
 * process. It checks boot and regular tasks, picking up a task added after a refresh, shutdown on
 * SIGTERM, and exit on a failed start. The second calls SchedulerCommon.Load directly and inspects
 * the Quartz jobs and triggers it creates from a hand-filled MAIN table. The third checks that
 * programs are started with and without arguments and that a missing one is logged.
 */
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VeldeDex;
using Xunit;
using static Tests.Support;

namespace Tests
{
    public class SchedulerTests
    {
        [Fact]
        public void ServiceRunsRegularAndBootTasksReloadsOnRefreshAndStopsOnSigterm()
        {
            string dir = NewSettings();
            Once(dir, 1, 0, "/usr/bin/touch", dir + "/boot");
            Task(dir, 2, 1, 0, 1, "/usr/bin/touch", dir + "/regular");
            // The lock file and working directory are inside the test folder, so the service's log
            // lands at dir/RalleRia.log.
            ProcessStartInfo start = new ProcessStartInfo("mono", $"/usr/lib/mono/4.5/mono-service.exe -l:{dir}/lock {Path.Combine(AppContext.BaseDirectory, "RalleRia.exe")}")
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            };
            // Points the service at the same settings folder that NewSettings set for the test
            // process.
            start.EnvironmentVariables["ProgramFiles(x86)"] = dir;
            // Makes Mono tolerate Windows-style separators and letter case in paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process service = Process.Start(start))
            {
                Assert.True(WaitFor(() => File.Exists(dir + "/boot") && File.Exists(dir + "/regular")));

                Task(dir, 3, 1, 0, 1, "/usr/bin/touch", dir + "/added");
                // The added task must run without restarting the service.
                new SchedulerCommon().SetToRefresh();
                Assert.True(WaitFor(() => File.Exists(dir + "/added")));

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                // The service must finish within 20 seconds of SIGTERM and log its shutdown.
                Assert.True(service.WaitForExit(20000));
            }
            Assert.Contains("Shutdown complete", File.ReadAllText(dir + "/RalleRia.log"));

            // A start that throws ends the service rather than leaving it running with no schedule.
            start.EnvironmentVariables["quartz.threadPool.threadCount"] = "ten";
            using (Process failed = Process.Start(start))
            {
                bool ended = failed.WaitForExit(20000);
                // Killed if still running, so no process outlives the test.
                if (!ended) failed.Kill();
                Assert.True(ended && failed.ExitCode != 0);
            }
        }

        [Fact]
        public void LoadsOnlyActiveTasksOfTheServiceWithTheirTimings()
        {
            string dir = NewSettings();
            Settings(dir, @"INSERT INTO MAIN (ID, Service, Type, Attivita, Attivo, Week, Ora, Minuto, Secondo, Parametro) VALUES
                (1, 1, 0, 0, 1, '0111110', 8, 15, 30, '/bin/true'),
                (2, 1, 1, 0, 1, '0000000', 1, 30, 0, '/bin/true'),
                (3, 1, 2, 0, 1, '0000000', 0, 1, 0, '/bin/true'),
                (4, 1, 0, 0, 1, '0000000', 8, 0, 0, '/bin/true'),
                (5, 1, 1, 0, 0, '0000000', 0, 0, 5, '/bin/true'),
                (6, 0, 1, 0, 1, '0000000', 0, 0, 5, '/bin/true')");
            SchedulerCommon scheduler = new SchedulerCommon();
            IScheduler quartz = new StdSchedulerFactory().GetScheduler().Result;
            Func<string> jobs = () => string.Join(",", quartz.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).Result.Select(k => k.Name).OrderBy(n => n));

            scheduler.Load(true, false);
            Assert.Equal("job1,job2", jobs());
            Assert.Equal("30 15 8 ? * MON,TUE,WED,THU,FRI *", ((ICronTrigger)quartz.GetTrigger(new TriggerKey("evento1")).Result).CronExpressionString);
            Assert.Equal(TimeSpan.FromSeconds(5400), ((ISimpleTrigger)quartz.GetTrigger(new TriggerKey("evento2")).Result).RepeatInterval);

            scheduler.Load(true, true);
            // The second flag also loads row 3, the one-off task.
            Assert.Equal("job1,job2,job3", jobs());
            // Row 3 runs about one minute after loading, so its start falls 50–60 seconds ahead.
            Assert.InRange(quartz.GetTrigger(new TriggerKey("evento3")).Result.StartTimeUtc - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(60));

            scheduler.Load(false, false);
            // Each Load replaces the previous jobs: only the other service's job remains.
            Assert.Equal("job6", jobs());

            // An interval of zero is refused by Quartz, which ends the load in its catch.
            Settings(dir, "INSERT INTO MAIN (ID, Type, Attivita, Parametro) VALUES (7, 1, 0, '/bin/true')");
            scheduler.Load(true, false);
            // Load logs the error rather than throwing.
            Assert.True(Logged("SchedulerCommon - Load -> "));
        }

        [Fact]
        public void AppExeRunsProgramsWithAndWithoutArgumentsAndLogsAMissingOne()
        {
            string dir = NewSettings();
            // The script touches a file next to itself, so it needs no arguments.
            File.WriteAllText(dir + "/noargs.sh", "#!/bin/sh\ntouch \"$(dirname \"$0\")/noargs\"\n");
            Process.Start("chmod", $"+x {dir}/noargs.sh").WaitForExit();
            Once(dir, 1, 0, "/usr/bin/touch", dir + "/withargs");
            Once(dir, 2, 0, dir + "/noargs.sh");
            Once(dir, 3, 0, dir + "/missing");
            RunAtBoot();
            // A missing program must be logged without stopping the other two tasks.
            Assert.True(WaitFor(() => File.Exists(dir + "/withargs") && File.Exists(dir + "/noargs") && Logged("AppExe - Execute")));
        }
    }
}
