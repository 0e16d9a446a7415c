/*
 * Sorts USB receiver devices into driver states using each device's service name and Windows error
 * code, turns those states into wizard text, and plans which receivers need their driver replaced.
 * HardwareKey acts as the filter for DriverHelpReason, both ReadinessWarning overloads and Plan:
 * any device whose id it rejects is ignored. Plan groups the matching devices by physical
 * receiver, and Arguments turns each resulting target into a command-line argument list. Nothing
 * is stored between calls, so every result depends only on the arguments passed in.
 */
namespace ZaldeFen.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>USB view of one receiver device.</summary>
public sealed record ReceiverUsbDevice(string Id, string Service, int ErrorCode);

/// <summary>The repair target generated on Windows for one physical receiver.</summary>
public sealed record ReceiverDriverTarget(string Pid, bool Composite, bool RepairAllowed, string ReplacedService = "");

/// <summary>Pure policy for installing or replacing a receiver's Microsoft WinUSB driver.</summary>
public static class ReceiverDriverPolicy
{
    public const string StoreNoDriverText =
        "USB receiver found, but Windows has no driver for it (code 28). It needs Microsoft's WinUSB driver, a one-time setup that takes about a minute. Your antenna is fine.";
    public const string StoreTvDriverText =
        "Windows installed a TV-tuner driver ({0}) for your receiver, so the feeder can't open it. Switch it to Microsoft's WinUSB driver (one-time setup, about a minute). Afterwards it works for feeding and other SDR software, but no longer as a TV tuner.";
    public const string PendingRestartText =
        "The receiver's driver change is waiting for a restart. Unplug the receiver and plug it back in, or restart the PC.";

    // SDR-compatible user-mode services that the installed feeder can open.
    private static readonly string[] SdrCompatibleServices = { "WinUSB", "libusbK", "libusb0" };

    /// <summary>
    /// Repair is allowed when either flag is set.
    /// </summary>
    public static bool CanRepair(bool isSystem, bool isAdministrator) => isSystem | isAdministrator;

    /// <summary>
    /// The usbccgp composite parent is never counted as a wrong driver or a fault, so its interface
    /// devices decide the outcome.
    /// </summary>
    static bool IsComposite(ReceiverUsbDevice d) =>
        d.Service.Equals("usbccgp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both conditions must hold, so a code-28 device that still reports a service name is not
    /// counted as missing a driver.
    /// </summary>
    public static bool MissingDriver(ReceiverUsbDevice d) => d.ErrorCode == 28 && string.IsNullOrEmpty(d.Service);
    /// <summary>
    /// Any non-empty service other than usbccgp and the three SDR services counts as wrong,
    /// compared case-insensitively; "winusb" passes, while a service such as "RTL2832UBDA" is
    /// wrong.
    /// </summary>
    public static bool WrongDriver(ReceiverUsbDevice d) =>
        !string.IsNullOrEmpty(d.Service) && !IsComposite(d) && !SdrCompatibleServices.Any(s => s.Equals(d.Service, StringComparison.OrdinalIgnoreCase));
    public static bool NeedsFeederDriver(ReceiverUsbDevice d) => MissingDriver(d) || WrongDriver(d);

    /// <summary>
    /// Returns "tv-driver" when any receiver has a wrong driver, even if another has none, then
    /// "no-driver", otherwise null.
    /// </summary>
    public static string? DriverHelpReason(IEnumerable<ReceiverUsbDevice> devices)
    {
        var relevant = devices.Where(d => HardwareKey(d.Id) != null).ToArray();
        if (relevant.Any(WrongDriver)) return "tv-driver";
        return relevant.Any(MissingDriver) ? "no-driver" : null;
    }

    /// <summary>Device text for the wizard. Null means don't alarm.</summary>
    public static string? ReadinessWarning(IEnumerable<ReceiverUsbDevice> devices, bool storeEdition)
    {
        // Outside the store edition the other overload supplies the wording.
        if (!storeEdition) return ReadinessWarning(devices);
        var receivers = devices.Where(d => HardwareKey(d.Id) != null).ToArray();
        var tv = receivers.FirstOrDefault(WrongDriver);
        if (tv != null) return string.Format(StoreTvDriverText, tv.Service);
        // The first non-composite device with a nonzero code decides the text: 14 gives the
        // restart text, 28 the no-driver text, and any other code the generic line; when there is
        // no such device, fault?.ErrorCode is null and falls to the default arm, which returns
        // null.
        var fault = receivers.FirstOrDefault(d => !IsComposite(d) && d.ErrorCode != 0);
        return fault?.ErrorCode switch
        {
            14 => PendingRestartText,
            28 => StoreNoDriverText,
            _ => fault == null ? null : $"USB receiver detected - Windows device error {fault.ErrorCode}. Receiver setup needs attention.",
        };
    }

    /// <summary>
    /// A wrong driver is checked before error codes, so a receiver that has both is reported as the
    /// TV-driver case.
    /// </summary>
    public static string? ReadinessWarning(IEnumerable<ReceiverUsbDevice> devices)
    {
        var receivers = devices.Where(d => HardwareKey(d.Id) != null).ToArray();
        var tvDriver = receivers.FirstOrDefault(WrongDriver);
        if (tvDriver != null)
            return $"USB receiver is using a TV-tuner driver ({tvDriver.Service}) - switching to the feeder driver.";

        var codedDevice = receivers.FirstOrDefault(d => !IsComposite(d) && d.ErrorCode != 0);
        if (codedDevice != null)
            return codedDevice.ErrorCode == 28
                ? "USB receiver detected - driver missing (Windows code 28). Receiver setup needs attention; this is not an antenna fault."
                : $"USB receiver detected - Windows device error {codedDevice.ErrorCode}. Receiver setup needs attention.";
        return null;
    }

    /// <summary>Physical receiver key: the PID plus ":0" for the MI_00 interface or ":whole" for the whole device.</summary>
    public static string? HardwareKey(string id)
    {
        // The optional group matches only MI_00, and a backslash must follow, so
        // "USB\VID_0BDA&PID_2838&MI_00\x" gives "2838:0", "usb\vid_0bda&pid_2832\x" gives
        // "2832:whole", and any MI_01 interface gives null.
        var m = Regex.Match(id, @"^USB\\VID_0BDA&PID_(2832|2838)(&MI_00)?\\", RegexOptions.IgnoreCase);
        return m.Success ? $"{m.Groups[1].Value.ToUpperInvariant()}:{(m.Groups[2].Success ? "0" : "whole")}" : null;
    }

    /// <summary>One target per physical receiver that needs the feeder driver. A parent with &amp;MI_ children is represented by its interfaces.</summary>
    public static ReceiverDriverTarget[] Plan(IEnumerable<ReceiverUsbDevice> devices)
    {
        var all = devices.ToArray();
        // Keeps keyed non-composite devices that are either interfaces, or whole devices with no
        // other id starting with their first two segments plus "&MI_"; a whole device whose
        // interfaces are listed is dropped. HardwareKey demands a backslash, so Split(...)[1]
        // always exists here.
        var groups = all.Where(d => HardwareKey(d.Id) != null && !IsComposite(d) &&
                (d.Id.Contains("&MI_", StringComparison.OrdinalIgnoreCase) || !all.Any(child =>
                    child.Id.StartsWith(d.Id.Split(new[] { '\\' })[0] + "\\" + d.Id.Split(new[] { '\\' })[1] + "&MI_",
                        StringComparison.OrdinalIgnoreCase))))
            .GroupBy(d => HardwareKey(d.Id))
            .Where(g => g.Any(NeedsFeederDriver));
        // From the key "2838:0": Pid "2838", Composite true; RepairAllowed needs every device in
        // the group to need the driver; ReplacedService is the first wrong service or "".
        return groups.Select(g => new ReceiverDriverTarget(
            g.Key!.Substring(0, 4),
            g.Key!.EndsWith(":0"),
            g.All(NeedsFeederDriver),
            g.Where(WrongDriver).Select(d => d.Service).FirstOrDefault() ?? ""
        )).ToArray();
    }

    /// <summary>
    /// Composite targets get "--iid 0" appended so that interface 0 is targeted rather than the
    /// whole device.
    /// </summary>
    public static string[] Arguments(ReceiverDriverTarget target, string destination) => new[] {
        "--vid", "0x0BDA", "--pid", "0x" + target.Pid, "--type", "0", "--silent",
        "--name", "RTL2832U", "--dest", destination,
    }.Concat(target.Composite ? new[] { "--iid", "0" } : Array.Empty<string>()).ToArray();
}
