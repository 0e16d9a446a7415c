// Stand-in for Windows' pnputil.exe, for the two calls TvTunerDriverRemoval makes on the stand-in machine
// (StubMachine.cs): "/delete-driver oemN.inf /uninstall /force" deletes INF/oemN.inf from its driver store, and
// "/restart-device ID" succeeds when devices.txt holds that device.
using System;
using System.IO;
using System.Linq;
using Stubs;

static class Program
{
    const int FileNotFound = 2, NoMoreItems = 259, InvalidParameter = 87;

    static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0].Equals("/delete-driver", StringComparison.OrdinalIgnoreCase))
        {
            var inf = StubMachine.PathOf(Path.Combine("INF", Path.GetFileName(args[1])));
            if (!File.Exists(inf)) { Console.WriteLine("Failed to delete driver package: The system cannot find the file specified."); return FileNotFound; }
            File.Delete(inf);
            Console.WriteLine("Driver package deleted successfully.");
            return 0;
        }
        if (args.Length >= 2 && args[0].Equals("/restart-device", StringComparison.OrdinalIgnoreCase))
        {
            var present = StubMachine.Read("devices.txt").Any(d => d[0].Equals(args[1], StringComparison.OrdinalIgnoreCase));
            Console.WriteLine(present ? "Restarted device: " + args[1] : "No devices were found on the system.");
            return present ? 0 : NoMoreItems;
        }
        Console.WriteLine("Invalid parameter.");
        return InvalidParameter;
    }
}
