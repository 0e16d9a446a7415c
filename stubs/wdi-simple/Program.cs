// Stand-in for libwdi's wdi-simple.exe, which installs a driver for one USB device: it binds WinUSB (service
// WinUSB, code 0) to the devices with the given VID and PID in devices.txt of the stand-in machine
// (StubMachine.cs), only the &MI_nn interface with --iid nn, else only the whole device; writes an INF for them
// into --dest; and exits 1 when no device matched.
using System;
using System.IO;
using System.Linq;
using Stubs;

static class Program
{
    static int Main(string[] args)
    {
        string Arg(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : ""; }
        string Hex(string value) => Convert.ToInt32(value, value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 10).ToString("X4");
        var hardwareId = @"USB\VID_" + Hex(Arg("--vid")) + "&PID_" + Hex(Arg("--pid")) + (Arg("--iid").Length > 0 ? "&MI_" + int.Parse(Arg("--iid")).ToString("D2") : "");
        var devices = StubMachine.Read("devices.txt");
        var matched = devices.Where(d => d[0].StartsWith(hardwareId + @"\", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matched.Length == 0) { Console.Error.WriteLine("No device matches " + hardwareId + "."); return 1; }
        var dest = Arg("--dest");
        Directory.CreateDirectory(dest);
        File.WriteAllText(Path.Combine(dest, "usb_device.inf"), string.Join("\r\n",
            "[Version]", "Signature = \"$Windows NT$\"", "Class = \"Universal Serial Bus devices\"", "Provider = \"libwdi\"",
            "[Devices.NTamd64]", "\"" + Arg("--name") + "\" = USB_Install, " + hardwareId,
            "[USB_Install.Services]", "AddService = WinUSB, 0x00000002, WinUSB_ServiceInstall", ""));
        Console.WriteLine("Extracted driver files to " + dest);
        foreach (var d in matched)
        {
            d[1] = "WinUSB"; d[2] = "0";
            Console.WriteLine("Installed WinUSB for " + d[0]);
        }
        StubMachine.Write("devices.txt", devices);
        return 0;
    }
}
