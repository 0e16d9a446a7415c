/*
 * Turns the raw USB device list into sorted receiver rows, each with a state, and decides the
 * window's texts and button enablement from a repair plan and from the result words a repair
 * returns. Rows filters and orders the devices and gives each one a state through State, which
 * StateText then turns into display text. NeedsTvConsent, CanInstall and SkippedText read the list
 * of ReceiverDriverTarget entries in a plan. Succeeded and ErrorText judge a finished repair from
 * its state, its result words and the rows read again afterwards. HashMatches and IsInside are
 * standalone checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZaldeFen.Core;
namespace WelmerenDriverSetup
{
    // What the receiver list and the window say, and which buttons may be pressed. No UI and no Windows service is touched here.
    public enum ReceiverDriverState { NoDriver, TvDriver, NeedsRestart, Ready, Error }
    /// <summary>
    /// Immutable snapshot of one receiver as read at one moment; a Refresh builds new rows rather
    /// than updating these.
    /// </summary>
    public sealed class ReceiverRow
    {
        public ReceiverRow(string id, string name, ReceiverDriverState state, string service, int errorCode)
        { Id = id; Name = name; State = state; Service = service; ErrorCode = errorCode; }
        public string Id { get; }
        public string Name { get; }
        public ReceiverDriverState State { get; }
        public string Service { get; }
        public int ErrorCode { get; }
        /// <summary>
        /// Recomputed on every read from State, Service and ErrorCode, so it needs no separate
        /// storage.
        /// </summary>
        public string StateText => DriverSetupLogic.StateText(this);
    }
    public static class DriverSetupLogic
    {
        public const string ExpectedWdiSha256 = "4430ac88a78a60ceb920455968a12341c842f0a6f535a6d54dece04534865859";
        public const string Publisher = "LanviVex LLC";
        public const string AgentServiceName = "welmeren-agent";
        public const string DoneText = "Done. Your receiver is ready. If ZaldeFen is installed, it starts feeding within a minute.";
        public const string TvConsentText = "Remove the Realtek TV-tuner driver (this receiver will no longer work as a TV tuner)";
        public const string NothingToDoText = "No receiver needs a driver. Receivers already on WinUSB (or Zadig's libusbK/libusb0) are left alone.";
        public const string NoReceiverText = "No RTL2832U receiver found. Plug the receiver in, wait a few seconds, then click Refresh.";
        static readonly string[] SdrServices = { "WinUSB", "libusbK", "libusb0" };
        /// <summary>
        /// Keeps only devices whose id yields a hardware key and drops the usbccgp composite
        /// parent, compared case-insensitively. It sorts by Id ignoring case so the list order
        /// stays stable between refreshes. No matching devices gives an empty array.
        /// </summary>
        public static ReceiverRow[] Rows(IEnumerable<ReceiverUsbDevice> devices) =>
            devices.Where(d => ReceiverDriverPolicy.HardwareKey(d.Id) != null)
                   .Where(d => !d.Service.Equals("usbccgp", StringComparison.OrdinalIgnoreCase))
                   .Select(d => new ReceiverRow(d.Id, Name(d.Id), State(d), d.Service, d.ErrorCode))
                   .OrderBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
                   .ToArray();
        /// <summary>
        /// The checks run in order and the first match wins. A device on WinUSB with ErrorCode 14
        /// is NeedsRestart, and with ErrorCode 10 it is Error. Ready needs ErrorCode 0 and one of
        /// the three SDR services.
        /// </summary>
        public static ReceiverDriverState State(ReceiverUsbDevice d) =>
            ReceiverDriverPolicy.MissingDriver(d) ? ReceiverDriverState.NoDriver :
            ReceiverDriverPolicy.WrongDriver(d) ? ReceiverDriverState.TvDriver :
            d.ErrorCode == 14 ? ReceiverDriverState.NeedsRestart :
            d.ErrorCode == 0 && SdrServices.Any(s => s.Equals(d.Service, StringComparison.OrdinalIgnoreCase)) ? ReceiverDriverState.Ready :
            ReceiverDriverState.Error;
        /// <summary>
        /// The Ready branch shows the spelling from SdrServices, so a service reported as "winusb"
        /// displays as "WinUSB". First throws InvalidOperationException unless Service matches one
        /// of them, which State guarantees for rows it produces.
        /// </summary>
        public static string StateText(ReceiverRow r) => r.State switch
        {
            ReceiverDriverState.NoDriver => "No driver",
            ReceiverDriverState.TvDriver => "TV-tuner driver (" + r.Service + ")",
            ReceiverDriverState.Ready => "Ready (" + SdrServices.First(s => s.Equals(r.Service, StringComparison.OrdinalIgnoreCase)) + ")",
            ReceiverDriverState.NeedsRestart => "Waiting for a restart (unplug and plug back in)",
            _ => "Windows device error " + r.ErrorCode,
        };
        // "RTL2832U receiver (0BDA:2838), interface 0": VID/PID only, never a serial number
        public static string Name(string id)
        {
            // A null key becomes empty, so it falls through to "?" for the PID and gets no
            // interface suffix.
            var key = ReceiverDriverPolicy.HardwareKey(id) ?? "";
            // Takes the first four characters as the PID, so a key "2838:0" gives "2838" plus ",
            // interface 0"; a key shorter than four characters gives "?".
            var pid = key.Length >= 4 ? key.Substring(0, 4) : "?";
            return "RTL2832U receiver (0BDA:" + pid + ")" + (key.EndsWith(":0", StringComparison.Ordinal) ? ", interface 0" : "");
        }
        // Only a driver being REPLACED needs consent. A missing driver is a neutral question.
        public static bool NeedsTvConsent(IEnumerable<ReceiverDriverTarget> plan) =>
            plan.Any(t => t.RepairAllowed && t.ReplacedService.Length > 0);
        /// <summary>
        /// At least one repairable target is required, and consent is required too when any
        /// repairable target replaces a service. With one such target, tvConsent false gives false
        /// and true gives true; a plan whose targets all have RepairAllowed false gives false
        /// either way.
        /// </summary>
        public static bool CanInstall(IEnumerable<ReceiverDriverTarget> plan, bool tvConsent)
        {
            var targets = plan.ToArray();
            return targets.Any(t => t.RepairAllowed) && (tvConsent || !NeedsTvConsent(targets));
        }
        // The sentence explaining why a working receiver was left alone, or null when nothing was skipped.
        public static string? SkippedText(IEnumerable<ReceiverDriverTarget> plan) =>
            plan.Any(t => !t.RepairAllowed)
                ? "A receiver with the same USB ID already works, so the other one is left alone (installing would rebind both). Unplug the working receiver, click Refresh, then install."
                : null;
        /// <summary>
        /// Null gives false; surrounding whitespace is trimmed and hex letter case is ignored.
        /// </summary>
        public static bool HashMatches(string actualHex) =>
            actualHex != null && actualHex.Trim().Equals(ExpectedWdiSha256, StringComparison.OrdinalIgnoreCase);
        // Only a "verified-winusb" result with every receiver ready afterwards counts as success.
        public static bool Succeeded(string? state, IEnumerable<string> results, IEnumerable<ReceiverRow> after) =>
            state == "checked"
            && results.Any(r => r.StartsWith("verified-winusb", StringComparison.Ordinal))
            && after.All(r => r.State == ReceiverDriverState.Ready);
        public static string ErrorText(IEnumerable<string> results)
        {
            // Materialized once because it is searched up to five times. The checks run in fixed
            // priority, so a policy block is reported even when other words are also present. A
            // list with none of them falls back to the generic message.
            var r = results.ToArray();
            if (r.Contains(PolicyBlock.Code)) return "Windows blocked the driver installer (Smart App Control or an application control policy). Nothing was changed.";
            if (r.Contains("reverted-to-tv-driver")) return "Windows put the TV-tuner driver back. Unplug the receiver, plug it back in and run this again.";
            if (r.Contains("needs-restart")) return "The driver is installed, but the receiver has not restarted on it yet. Unplug it and plug it back in, or restart the PC.";
            if (r.Contains("timeout")) return "The driver installer did not finish in time. Unplug the receiver, plug it back in and try again.";
            if (r.Contains("skipped-to-protect-working-receiver")) return "A receiver with the same USB ID already works, so nothing was changed. Unplug the working receiver and try again.";
            return "The driver could not be installed. Click \"Copy details\" and send them to support@feeder-help.example.";
        }
        // True when path lies strictly below directory, separator-aware, so "Temp2" is not "Temp".
        public static bool IsInside(string path, string directory)
        {
            // GetFullPath resolves relative paths against the current directory and collapses
            // "..", so "C:\Temp\x\..\..\y" is not inside "C:\Temp".
            var full = Path.GetFullPath(path);
            // A trailing separator is trimmed so "C:\Temp\" and "C:\Temp" behave the same.
            var dir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            // The length check rejects the directory itself: "C:\Temp\" is exactly one character
            // longer than "C:\Temp" and returns false, while "C:\Temp\a" returns true.
            return full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && full.Length > dir.Length + 1;
        }
    }
}
