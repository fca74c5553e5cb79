/*
 * Runs a Windows service whose work is done by a Scheduler, created and started on start and
 * continue, and stopped on stop and pause. The constructor keeps the AutoResetEvent that every
 * Scheduler it creates receives, and publishes the instance through the static Instance property.
 */
using AgentStorage;
using System;
using System.Threading;
using System.ServiceProcess;

namespace SelbeRia
{
    public class SelbeRia : ServiceBase
    {
        Scheduler Scheduler = null;
        AutoResetEvent _waiter = null;
        public SelbeRia(AutoResetEvent waiter)
        {
            _waiter = waiter;
            // Each construction replaces Instance, so it refers to the most recently built
            // service.
            Instance = this;
        }
        public static SelbeRia Instance
        {
            get; set;
        }
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // A start failure is logged and rethrown, so the service does not report running
            // without a scheduler.
            try
            {
                Scheduler = new Scheduler(_waiter, false);
                Scheduler.Start();
            }
            catch (Exception ex)
            {
                Logger.WriteEvent($@"LocalAppData", $@"EEE_EagLe_EEE.log", false);
                Logger.Log2(ex.Message, false);
                Logger.Log2(ex.StackTrace, false);
                throw;
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            try
            {
                if (Scheduler != null)
                {
                    // Errors from Stop are logged but not rethrown, so the service still completes
                    // its stop.
                    Scheduler.Stop();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEvent($@"Logmessage", $@"EEE_EagLe_EEE.log", false);
                Logger.Log2(ex.Message, false);
                Logger.Log2(ex.StackTrace, false);
            }
        }


        protected override void OnPause()
        {
            base.OnPause();
            if (Scheduler != null)
            {
                // Pause keeps the stopped Scheduler, and continue replaces it with a new one
                // instead of restarting it.
                Scheduler.Stop();
            }
        }

        protected override void OnContinue()
        {
            base.OnContinue();
            // Unlike OnStart, a failure here is neither caught nor logged.
            Scheduler = new Scheduler(_waiter, false);
            Scheduler.Start();
        }
    }
}
