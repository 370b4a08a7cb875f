/*
 * Runs as a Windows service that holds two SchedulerCommon instances. On start both are loaded,
 * differing only in the second Load argument, and a repeating timer reloads sc whenever
 * sc.NeedRefersh() returns true. scStart is never reloaded. On stop the timer is halted before
 * both instances are cleared and shut down. Errors during a tick or during stop go to the
 * Application event log under one source, while errors during start are rethrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Timers;
using System.Security.Principal;
using System.Threading;
using VeldeDex;
using System.Xml.Serialization;

namespace RalleRia
{
    public class MainService : ServiceBase
    {
        private SchedulerCommon sc = null;
        private SchedulerCommon scStart = null;
        System.Timers.Timer timer;
        private IContainer components = null;
        public MainService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                sc = new SchedulerCommon();
                sc.Load(true, false);

                scStart = new SchedulerCommon();
                scStart.Load(true, true);

                // 10000 ms means the refresh check runs every ten seconds, and AutoReset keeps it
                // repeating.
                timer = new System.Timers.Timer(10000);
                timer.AutoReset = true;
                timer.Elapsed +=new ElapsedEventHandler(timer_Elapsed);

                timer.Start();
            }
            catch (Exception ex)
            {
                // Rethrowing makes the start fail rather than leave the service running without
                // its timer.
                throw;
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (sc.NeedRefersh())
                {
                    sc.Load(true, false);
                }
            }
            catch (Exception ex)
            {
                if (!EventLog.SourceExists("selvaRioScheduler"))
                {
                    EventLog.CreateEventSource("selvaRioScheduler", "Application");
                }

                EventLog.WriteEntry("selvaRioScheduler", ex.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Stopping the timer first keeps new ticks from reloading sc while it is being
                // cleared and shut down.
                timer.Stop();

                scStart.Clear();
                scStart.Shutdown();

                sc.Clear();
                sc.Shutdown();
            }
            catch (Exception ex)
            {
                if (!EventLog.SourceExists("selvaRioScheduler"))
                {
                    EventLog.CreateEventSource("selvaRioScheduler", "Application");
                }

                EventLog.WriteEntry("selvaRioScheduler", ex.Message, EventLogEntryType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "RalleRia";
        }
    }
}
