/*
 * Runs the driver installation for the setup window and a read-only self-test for the console. Run
 * records timestamped steps, extracts the wdi-simple payload, pauses the agent service, and calls
 * ReceiverDriverRepair. It then reads the result words off the repair outcomes by reflection,
 * reads the receivers again and judges success through DriverSetupLogic. Its finally block
 * restarts the agent only when StopAgent reports having stopped it. SelfTest repeats the
 * extraction and the scan without repairing anything and without starting or stopping the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using ZaldeFen;
using ZaldeFen.Core;
namespace WelmerenDriverSetup
{
    /// <summary>
    /// Text is the sentence shown to the user; Details is the joined step log offered for copying.
    /// </summary>
    internal sealed record SetupResult(bool Ok, string Text, string Details);
    internal static class DriverSetupRunner
    {
        public static ReceiverRow[] ReadRows() => DriverSetupLogic.Rows(ReceiverDevices.Read());
        // Extracts wdi-simple.exe, runs the driver repair, reads the receivers again and returns the result with a step log.
        public static SetupResult Run(IProgress<string> progress)
        {
            var log = new List<string>();
            // The log entry carries a local-time stamp, while progress receives the bare text for
            // display.
            void Step(string s) { log.Add(DateTime.Now.ToString("HH:mm:ss") + " " + s); progress.Report(s); }
            // Stays null when extraction fails before the agent is reached or when the service
            // cannot be controlled. It is false when the service was already stopped and true when
            // this run stopped it.
            bool? agentStopped = null;
            // If any step throws, the log gets the full exception text. An InvalidDataException
            // message is shown as is, and any other message is prefixed with a general failure
            // sentence.
            try
            {
                Step("Checking the driver installer...");
                // Extraction comes before the agent is paused, so a failed extraction never
                // interrupts the service. The payload is disposed when the try block ends, before
                // the finally block restarts the agent.
                using var wdi = WdiPayload.Extract(true);
                log.Add("wdi-simple.exe sha256 " + wdi.Sha256 + ", signed by " + DriverSetupLogic.Publisher);
                agentStopped = StopAgent(Step);
                Step("Installing Microsoft's WinUSB driver (this can take up to two minutes)...");
                var exit = ReceiverDriverRepair.Run();
                // Null outcomes are treated as an empty list, and outcomes without a "Result"
                // string are dropped.
                var results = (ReceiverDriverRepair.LastOutcomes ?? new List<object>()).Select(ResultOf).Where(r => r.Length > 0).ToArray();
                log.Add("repair exit " + exit + ", state " + ReceiverDriverRepair.LastState);
                log.Add("outcomes " + ReportJson.Of(ReceiverDriverRepair.LastOutcomes));
                log.Add("removedDriverPackages " + ReportJson.Of(ReceiverDriverRepair.LastRemovedPackages));
                // Receivers are read again after the repair so success rests on the devices'
                // actual state, not only on the repair's own report.
                var after = ReadRows();
                log.Add("after " + string.Join("; ", after.Select(r => r.Id + " " + r.StateText)));
                // Both conditions are needed: exit 0 with one receiver still NeedsRestart is not
                // ok, and the text then comes from ErrorText on the collected results.
                var ok = exit == 0 && DriverSetupLogic.Succeeded(ReceiverDriverRepair.LastState, results, after);
                return new SetupResult(ok, ok ? DriverSetupLogic.DoneText : DriverSetupLogic.ErrorText(results), string.Join(Environment.NewLine, log));
            }
            catch (Exception ex) { log.Add(ex.ToString()); return new SetupResult(false, ex is InvalidDataException ? ex.Message : "The driver could not be installed: " + ex.Message, string.Join(Environment.NewLine, log)); }
            finally
            {
                // Started again only if this window stopped it.
                if (agentStopped == true) StartAgent(Step);
            }
        }
        // The result word is read from an outcome's "Result" property, as ReceiverDriverRepair.Run names it.
        static string ResultOf(object outcome) => outcome.GetType().GetProperty("Result")?.GetValue(outcome) as string ?? "";
        /// <summary>
        /// It returns false if the service is already stopped. It returns true after a stop, and
        /// also when the 30-second wait times out, so a restart is still attempted. It returns null
        /// on InvalidOperationException, such as when the service does not exist. A service already
        /// in StopPending is only waited on, not stopped again.
        /// </summary>
        static bool? StopAgent(Action<string> step)
        {
            try
            {
                using var sc = new ServiceController(DriverSetupLogic.AgentServiceName);
                if (sc.Status == ServiceControllerStatus.Stopped) return false;
                step("Pausing ZaldeFen while the driver is installed...");
                if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                return true;
            }
            catch (InvalidOperationException) { return null; }
            catch (System.ServiceProcess.TimeoutException) { return true; }
        }
        /// <summary>
        /// Does nothing if the service is already running. Failures and timeouts are swallowed so
        /// the finally block in Run cannot replace the result already being returned.
        /// </summary>
        static void StartAgent(Action<string> step)
        {
            try
            {
                using var sc = new ServiceController(DriverSetupLogic.AgentServiceName);
                if (sc.Status == ServiceControllerStatus.Running) return;
                step("Starting ZaldeFen again...");
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            catch (InvalidOperationException) { }
            catch (System.ServiceProcess.TimeoutException) { }
        }
        /// <summary>
        /// Three independent sections each catch their own errors, so a failed payload check still
        /// lets the scan run. Only the payload and scan sections set the return value to 1. The OK
        /// lines are printed whenever Extract returns without throwing.
        /// </summary>
        public static int SelfTest(TextWriter o, bool elevated)
        {
            var fail = 0;
            o.WriteLine("WelmeRenUSBDriverSetup/1.0.0 self-test (elevated=" + elevated + ")");
            try
            {
                using var wdi = WdiPayload.Extract(elevated);
                o.WriteLine("wdi-simple.exe extracted to " + wdi.Path);
                o.WriteLine("  sha256 " + wdi.Sha256 + " (expected " + DriverSetupLogic.ExpectedWdiSha256 + "): OK");
                o.WriteLine("  Authenticode: valid, publisher " + DriverSetupLogic.Publisher + ": OK");
            }
            catch (Exception ex) { o.WriteLine("payload FAILED: " + ex.Message); fail = 1; }
            try
            {
                var devices = ReceiverDevices.Read();
                var rows = DriverSetupLogic.Rows(devices);
                o.WriteLine("receivers: " + rows.Length);
                foreach (var r in rows) o.WriteLine("  " + r.Name + ": " + r.StateText + "  [" + r.Id + "]");
                // The plan is built from the unfiltered device list, so its target count can
                // differ from the row count above.
                var plan = ReceiverDriverPolicy.Plan(devices);
                o.WriteLine("plan: " + plan.Length + " target(s)");
                foreach (var t in plan) o.WriteLine("  PID " + t.Pid + " " + (t.Composite ? "MI_00" : "whole device") + " repairAllowed=" + t.RepairAllowed + " replaces='" + t.ReplacedService + "'");
                // Passing false shows whether Install would be enabled before the consent box is
                // ticked.
                o.WriteLine("tv consent needed: " + DriverSetupLogic.NeedsTvConsent(plan) + "; install button enabled (no consent): " + DriverSetupLogic.CanInstall(plan, false));
                var skipped = DriverSetupLogic.SkippedText(plan);
                if (skipped != null) o.WriteLine("note: " + skipped);
            }
            catch (Exception ex) { o.WriteLine("receiver scan FAILED: " + ex.Message); fail = 1; }
            try
            {
                // Only Status is read; the service is never started or stopped here.
                using var sc = new ServiceController(DriverSetupLogic.AgentServiceName);
                o.WriteLine("service " + DriverSetupLogic.AgentServiceName + ": " + sc.Status + " (not touched)");
            }
            catch (InvalidOperationException) { o.WriteLine("service " + DriverSetupLogic.AgentServiceName + ": not installed"); }
            o.WriteLine(fail == 0 ? "SELF-TEST PASS" : "SELF-TEST FAIL");
            return fail;
        }
    }
}
