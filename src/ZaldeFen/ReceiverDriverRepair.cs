using ZaldeFen.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace ZaldeFen;

static class ReceiverDriverRepair
{
    /// <summary>
    /// Both the stability watch and the seconds written to the report use this value, so changing
    /// it changes both.
    /// </summary>
    internal static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(90);
    internal static string? LastState; internal static List<object>? LastOutcomes; internal static List<object>? LastRemovedPackages;

    // Hand off to WinUSB, then verify it holds over HoldTime: a device that falls back to the
    // TV-tuner driver at any point in that window is a failure, not a successful install.
    // Everything this removes or restarts is returned so the report can account for it.
    static (bool Stable, string Action, string Held, List<object> Removed) HoldOnWinUsb(string key, bool composite)
    {
        // Only the first device matching the key is restarted up front; any others with that key
        // are left to the pending pass below.
        var target = ReceiverDevices.Read().FirstOrDefault(d => ReceiverDriverPolicy.HardwareKey(d.Id) == key);
        var restart = target is null ? "not-found" : TvTunerDriverRemoval.Restart(target.Id, composite);
        var deadline = DateTime.UtcNow + HoldTime;
        // onWinUsb ends up true only if the last poll saw at least one device and every device was
        // on WinUSB with error code 0.
        var wrong = ""; var onWinUsb = false;
        while (true)
        {
            var now = ReceiverDevices.Read().Where(d => ReceiverDriverPolicy.HardwareKey(d.Id) == key).ToArray();
            var bad = now.FirstOrDefault(ReceiverDriverPolicy.WrongDriver);
            // Stops at the first poll that sees a wrong driver, even before the hold ends; that
            // service name is what the report records as held.
            if (bad is not null) { wrong = bad.Service; break; }
            onWinUsb = now.Length > 0 && now.All(d => d.ErrorCode == 0 && d.Service.Equals("WinUSB", StringComparison.OrdinalIgnoreCase));
            if (DateTime.UtcNow >= deadline) break;
            // Polls every 3 seconds, so a 90 second hold takes about 30 reads of the device tree.
            Thread.Sleep(3000);
        }
        // The tuner driver claimed the device again; its packages are removed when the switch allows it.
        if (wrong.Length > 0)
        {
            // Tuner packages removed here come back to the caller, which adds them to the report's
            // removed list.
            var removed = AgentSwitches.Bool("tv_driver_purge") ? TvTunerDriverRemoval.RemoveAll() : new List<object>();
            return (false, restart, wrong, removed);
        }
        // Devices still waiting for a restart are restarted once more; if that does not clear it,
        // the outcome is reported as needing a restart.
        var pending = ReceiverDevices.Read().Where(d => ReceiverDriverPolicy.HardwareKey(d.Id) == key)
            .Where(d => TvTunerDriverRemoval.NeedsRestart(d.Id)).ToArray();
        foreach (var device in pending)
            restart += ";" + TvTunerDriverRemoval.Restart(device.Id, composite);
        if (pending.Length > 0)
        {
            // Gives the restarted devices a moment to come back before the restart state is
            // checked once more.
            Thread.Sleep(3000);
            if (AnyNeedsRestart(key)) return (false, restart, "needs-restart", new List<object>());
        }
        // Stable only if the last poll found every device on WinUSB; an empty tree is reported as
        // absent-or-error.
        return (onWinUsb, restart, onWinUsb ? "WinUSB" : "absent-or-error", new List<object>());
    }

    static bool AnyNeedsRestart(string key) => ReceiverDevices.Read().Where(d => ReceiverDriverPolicy.HardwareKey(d.Id) == key).Any(d => TvTunerDriverRemoval.NeedsRestart(d.Id));

    static string SerializeReport(object report)
    {
        return WelmerenDriverSetup.ReportJson.Serialize(report);
    }

    internal static int Run()
    {
        using var identity = WindowsIdentity.GetCurrent();
        bool elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        // Only the system account or an elevated administrator gets past this check; anyone else
        // exits with 1 and no report is written.
        if (!ReceiverDriverPolicy.CanRepair(identity.IsSystem, elevated)) return 1;
        var outcomes = new List<object>();
        var removedPackages = new List<object>();
        string state = "checked";
        try
        {
            // The helper is taken from the machine-wide driver directory.
            string dir = AppPaths.DriverDirectory, tool = Path.Combine(dir, "wdi-simple.exe");
            // Each planned target is replanned below from a new read, so this first plan only
            // decides which targets are visited.
            foreach (var target in ReceiverDriverPolicy.Plan(ReceiverDevices.Read()))
            {
                // Re-read immediately before the write and replan there. A hotplug between the
                // earlier read and `wdi-simple` must not reuse the earlier safety decision.
                var fresh = ReceiverDriverPolicy.Plan(ReceiverDevices.Read())
                    .FirstOrDefault(t => t.Pid == target.Pid && t.Composite == target.Composite);
                if (fresh is null) continue;
                // The later plan can withdraw permission for the repair; the target is then
                // recorded and skipped, with nothing removed or installed.
                if (!fresh.RepairAllowed) { state = "attention-required"; outcomes.Add(new { target.Pid, target.Composite, Result = "skipped-to-protect-working-receiver" }); continue; }
                // One output folder per PID and mode, for example repair-2838-mi00 for the
                // composite interface or repair-2838-whole for the whole device.
                string outputDir = Path.Combine(dir, "repair-" + target.Pid + (target.Composite ? "-mi00" : "-whole"));
                // A folder that is a reparse point could send the helper's files somewhere outside
                // the driver directory, so the whole run stops.
                if (Directory.Exists(outputDir) && (File.GetAttributes(outputDir) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Driver destination is a reparse point.");
                // A non-empty ReplacedService means another driver is bound now; only this case
                // removes tuner packages and runs the hold check.
                bool hazard = fresh.ReplacedService.Length > 0;
                var blocked = AgentSwitches.RepairBlockedBy(identity.IsSystem, hazard);
                if (blocked is not null) { outcomes.Add(new { target.Pid, target.Composite, fresh.ReplacedService, Result = "off-by-server-switch", Reason = blocked }); continue; }
                // When a TV-tuner driver holds the device, its packages are removed before the
                // install unless the purge switch is off.
                var removed = hazard && AgentSwitches.Bool("tv_driver_purge")
                    ? TvTunerDriverRemoval.RemoveAll() : new List<object>();
                if (hazard && !AgentSwitches.Bool("tv_driver_purge"))
                    outcomes.Add(new { target.Pid, target.Composite, Result = "tv-driver-purge-off-by-server" });
                removedPackages.AddRange(removed);
                var runInfo = new ProcessStartInfo(tool)
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
                };
                // The helper's logging is always turned on, so the captured output has something
                // to show in the report.
                ProcessArguments.Set(runInfo, ReceiverDriverPolicy.Arguments(target, outputDir).Concat(new[] { "--log", "1" }));
                var output = new Queue<string>();
                Process? process;
                try
                {
                    process = Process.Start(runInfo);
                }
                // The OS policy refused to start the helper — name the policy outcome.
                catch (System.ComponentModel.Win32Exception pe) when (PolicyBlock.IsPolicyError(pe.NativeErrorCode))
                {
                    state = "attention-required";
                    outcomes.Add(new { target.Pid, target.Composite, Result = PolicyBlock.Code, Stage = "wdi-simple.exe", pe.NativeErrorCode });
                    // The break stops the remaining targets as well, since a policy block would
                    // refuse them all the same way.
                    break;
                }
                using var started = process ?? throw new IOException("Driver helper did not start.");
                void capture(object? _, DataReceivedEventArgs e)
                {
                    if (e.Data is null) return;
                    // Only the last 40 lines are kept, each cut to 300 characters, so the report
                    // stays bounded. Both streams write here from pool threads, hence the lock.
                    lock (output) { output.Enqueue(e.Data.Length > 300 ? e.Data.Substring(0, 300) : e.Data); while (output.Count > 40) output.Dequeue(); }
                }
                string[] snapshot()
                {
                    lock (output) return output.ToArray();
                }
                started.OutputDataReceived += capture;
                started.ErrorDataReceived += capture;
                started.BeginOutputReadLine();
                started.BeginErrorReadLine();
                // The helper gets 2 minutes. After that the whole process tree is killed and the
                // wait finishes, so the output is complete before it goes into the report.
                if (!started.WaitForExit(120000))
                {
                    ProcessArguments.KillTree(started);
                    started.WaitForExit();
                    state = "attention-required";
                    outcomes.Add(new { target.Pid, target.Composite, fresh.ReplacedService, Result = "timeout", Output = snapshot() });
                    continue;
                }
                // The second wait with no timeout makes sure the async output and error readers
                // have finished before the snapshot is read.
                started.WaitForExit();
                // The helper's output shows a file it needed was blocked by OS policy.
                var policyOut = PolicyBlock.BlockedFileFromDriverOutput(snapshot());
                if (policyOut is not null)
                {
                    state = "attention-required";
                    outcomes.Add(new { target.Pid, target.Composite, fresh.ReplacedService, Result = PolicyBlock.Code, BlockedFile = policyOut, started.ExitCode, Output = snapshot() });
                    break;
                }

                bool ready = false;
                // This key has the same form as ReceiverDriverPolicy.HardwareKey, for example
                // "2838:0" for interface 0 or "2838:whole".
                var key = target.Pid + (target.Composite ? ":0" : ":whole");
                // Waits at most 10 × 500 ms = 5 s for the device to show up on WinUSB. A non-zero
                // exit code stops the waiting at once.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    var now = ReceiverDevices.Read()
                        .Where(d => ReceiverDriverPolicy.HardwareKey(d.Id) == key)
                        .ToArray();
                    ready = now.Length > 0 && now.All(d => d.ErrorCode == 0 && d.Service.Equals("WinUSB", StringComparison.OrdinalIgnoreCase));
                    if (ready || started.ExitCode != 0) break;
                    Thread.Sleep(500); // PnP enumeration is asynchronous.
                }
                // The exit code is the helper's account; only the device tree is truth.
                if (!ready || started.ExitCode != 0) state = "attention-required";
                string result = ready ? "verified-winusb" : "driver-not-ready";
                object? stability = null;
                // Only a device verified to be on WinUSB, and taken from a TV-tuner driver, is held
                // and watched.
                if (ready && hazard)
                {
                    var (stable, action, held, heldRemoved) = HoldOnWinUsb(key, target.Composite);
                    removedPackages.AddRange(heldRemoved);
                    stability = new { action, seconds = (int)HoldTime.TotalSeconds, stable, held, removed = heldRemoved };
                    if (!stable) { state = "attention-required"; result = held == "needs-restart" ? "needs-restart" : "reverted-to-tv-driver"; }
                    else result = "verified-winusb-stable";
                }
                outcomes.Add(new { target.Pid, target.Composite, fresh.ReplacedService, Result = result, RemovedDrivers = removed, Stability = stability, started.ExitCode, Output = snapshot() });
            }
        }
        catch (Exception ex) { state = "attention-required"; outcomes.Add(new { Result = ex.GetType().Name }); }
        try
        {
            if (!Directory.Exists(AppPaths.AgentData)) Directory.CreateDirectory(AppPaths.AgentData);
            // The report is not written through a reparse point; the tool exits 1 instead.
            if ((File.GetAttributes(AppPaths.AgentData) & FileAttributes.ReparsePoint) != 0) return 1;
            LastState = state; LastOutcomes = outcomes; LastRemovedPackages = removedPackages;
            AtomicJsonFile.Write(AppPaths.ReceiverDriverRepairReport, SerializeReport(new { GeneratedAtUtc = DateTimeOffset.UtcNow, State = state, Automatic = identity.IsSystem, Elevated = elevated, Session = Process.GetCurrentProcess().SessionId, Targets = outcomes, RemovedPackages = removedPackages }));
        }
        catch { return 1; }
        return 0;
    }
}
