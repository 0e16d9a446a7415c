// Stand-in for System.Management (WMI), which Mono does not implement: answers ReceiverDevices' Win32_PnPEntity
// query from devices.txt of the stand-in machine (StubMachine.cs). Compiled in place of the real assembly off Windows.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Management;

sealed class ManagementObjectSearcher : IDisposable
{
    readonly string query;
    public ManagementObjectSearcher(string query) { this.query = query; }

    // The devices whose PNPDeviceID starts with one of the query's LIKE prefixes (WQL doubles each backslash);
    // an empty Service is null, as WMI gives it for a device with no driver.
    public ManagementObjectCollection Get()
    {
        var prefixes = Regex.Matches(query, @"LIKE '([^'%]*)%'").Cast<Match>().Select(m => m.Groups[1].Value.Replace(@"\\", @"\")).ToArray();
        return new ManagementObjectCollection(StubMachine.Read("devices.txt")
            .Where(d => prefixes.Any(p => d[0].StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(d => new ManagementObject(new Dictionary<string, object?>
            {
                ["PNPDeviceID"] = d[0],
                ["Service"] = d[1].Length > 0 ? d[1] : null,
                ["ConfigManagerErrorCode"] = uint.Parse(d[2]),
            })).ToArray());
    }

    public void Dispose() { }
}

sealed class ManagementObjectCollection : IEnumerable, IDisposable
{
    readonly ManagementObject[] objects;
    public ManagementObjectCollection(ManagementObject[] objects) { this.objects = objects; }
    public IEnumerator GetEnumerator() => objects.GetEnumerator();
    public void Dispose() { }
}

sealed class ManagementObject : IDisposable
{
    readonly Dictionary<string, object?> properties;
    public ManagementObject(Dictionary<string, object?> properties) { this.properties = properties; }
    public object? this[string name] => properties[name];
    public void Dispose() { }
}
