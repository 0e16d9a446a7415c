// Stand-in machine shared by the stand-ins in stubs/: the folder named by STUB_WINDOWS, else the
// current directory, holds what Windows keeps for real: devices.txt (PNPDeviceID,Service,ConfigManagerErrorCode),
// services.txt (name,Status) and INF/ (the driver store's oemN.inf packages).
using System;
using System.IO;
using System.Linq;

namespace Stubs;

static class StubMachine
{
    public static string PathOf(string name) =>
        Path.Combine(Environment.GetEnvironmentVariable("STUB_WINDOWS") is { Length: > 0 } dir ? dir : Directory.GetCurrentDirectory(), name);

    // One comma-separated record a line; a missing file is a machine with none.
    public static string[][] Read(string name)
    {
        var path = PathOf(name);
        return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Trim().Split(',')).ToArray() : new string[0][];
    }

    public static void Write(string name, string[][] records) => File.WriteAllLines(PathOf(name), records.Select(r => string.Join(",", r)));
}
