/*
 * Lists present USB devices matching either of two vendor/product ID prefixes through a WMI query,
 * returning each one's instance ID, bound service and Configuration Manager error code.
 */
using ZaldeFen.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeFen;

static class ReceiverDevices
{
    internal static ReceiverUsbDevice[] Read()
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT PNPDeviceID,Service,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE " +
            "Present = TRUE AND (PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2832%' OR PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2838%')");
        using var devices = searcher.Get();
        var list = new List<ReceiverUsbDevice>();
        // Each object is disposed after its values are read; a null error code becomes -1, and a
        // null ID or service becomes an empty string.
        foreach (System.Management.ManagementObject d in devices)
            using (d)
                list.Add(new(
                    $"{d["PNPDeviceID"]}",
                    $"{d["Service"]}",
                    Convert.ToInt32(d["ConfigManagerErrorCode"] ?? -1)));
        return list.ToArray();
    }
}
