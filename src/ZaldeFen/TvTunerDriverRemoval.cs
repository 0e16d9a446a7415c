using ZaldeFen.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZaldeFen;

// https://learn.microsoft.com/windows/win32/api/setupapi/nf-setupapi-setupuninstalloeminfw
// https://learn.microsoft.com/windows/win32/api/cfgmgr32/nf-cfgmgr32-cm_query_and_remove_subtreew
static class TvTunerDriverRemoval
{
    const uint SuoiForceDelete = 0x00000001;
    const uint CmLocateDevnodeNormal = 0;
    const uint CmRemoveUiNotOk = 1;
    const uint CmReenumerateSynchronous = 1;
    const uint CrSuccess = 0;
    // CM_Get_DevNode_Status reports a pending restart either as the DN_NEED_RESTART status flag
    // or as the CM_PROB_NEED_RESTART (14) problem code; both are checked.
    const uint DnNeedRestart = 0x100, CmProbNeedRestart = 14;

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetupUninstallOEMInfW(string infFileName, uint flags, nint reserved);

    [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("CfgMgr32.dll")]
    static extern uint CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Query_And_Remove_SubTreeW(uint devInst, out int vetoType, StringBuilder vetoName, int nameLength, uint flags);

    [DllImport("CfgMgr32.dll")]
    static extern uint CM_Reenumerate_DevNode(uint devInst, uint flags);

    [DllImport("CfgMgr32.dll")]
    static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

    internal static InfPackageInfo[] Find()
    {
        // Resolve %SystemRoot% at runtime; never assume a drive letter.
        string inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        var packages = new List<InfPackageInfo>();
        foreach (string path in Directory.EnumerateFiles(inf, "oem*.inf"))
        {
            try
            {
                // The encoding of oem INF files is not known in advance. Latin-1 keeps every byte,
                // so the fields parse regardless of the authoring encoding.
                using var reader = new StreamReader(path, Encoding.GetEncoding(28591), true);
                var info = TvTunerDriverPackages.Parse(Path.GetFileName(path), reader.ReadToEnd());
                if (TvTunerDriverPackages.IsRealtekTvTunerPackage(info)) packages.Add(info);
            }
            // Skipping an unreadable file is not a detection failure.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return packages.ToArray();
    }

    internal static List<object> RemoveAll()
    {
        var removed = new List<object>();
        // Packages are found again on every call, so a second purge only acts on packages that are
        // still present.
        foreach (var package in Find())
        {
            // Read `DriverStore` before removing it, so the report names the store copy.
            string store = DriverStorePackage(package.PublishedName);
            // DriverStorePackage ran first because the registry entry is gone once the package has
            // been deleted.
            int pnputil = RunPnputil("/delete-driver", package.PublishedName, "/uninstall", "/force");
            // pnputil 3010 means a restart is pending; the package only counts as removed once
            // its INF is gone as well.
            string method = "pnputil"; int win32 = 0;
            bool gone = (pnputil == 0 || pnputil == 3010) && !File.Exists(InfPath(package.PublishedName));
            if (!gone)
            {
                method = "SetupUninstallOEMInf";
                // Only used when pnputil failed or the INF is still there; the Win32 error is
                // recorded just for this call.
                gone = SetupUninstallOEMInfW(package.PublishedName, SuoiForceDelete, 0);
                win32 = gone ? 0 : Marshal.GetLastWin32Error();
            }
            removed.Add(new
            {
                InfName = package.PublishedName, Store = store, package.Provider, package.DriverVer,
                services = package.Services, State = gone ? "removed" : "remove-failed", method,
                Pnputil = pnputil, Win32 = win32
            });
        }
        return removed;
    }

    static string InfPath(string publishedName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", publishedName);

    static int RunPnputil(params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            ProcessArguments.Set(start, arguments);
            using var process = Process.Start(start);
            if (process is null) return -1;
            // The empty handlers plus the async reads drain both pipes, so pnputil cannot block on
            // a full buffer.
            process.OutputDataReceived += delegate { };
            process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // On a timeout the result is -1, the same as a failed start, so callers treat it as a
            // failure.
            if (!process.WaitForExit(60000)) { ProcessArguments.KillTree(process); return -1; }
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return -1; }
    }

    internal static bool NeedsRestart(string instanceId)
    {
        // A device that cannot be found or queried counts as not needing a restart.
        if (CM_Locate_DevNodeW(out uint node, instanceId, CmLocateDevnodeNormal) != CrSuccess) return false;
        if (CM_Get_DevNode_Status(out uint status, out uint problem, node, 0) != CrSuccess) return false;
        return (status & DnNeedRestart) != 0 || problem == CmProbNeedRestart;
    }

    // HKLM\SYSTEM\DriverDatabase\DriverInfFiles\<inf> is REG_MULTI_SZ; the last element names
    // the driver store entry. Anything unreadable returns empty.
    static string DriverStorePackage(string publishedName)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\DriverDatabase\DriverInfFiles\" + publishedName);
            string[]? values = key?.GetValue("") as string[];
            return values is { Length: > 0 } ? values[values.Length - 1] : "";
        }
        catch { return ""; }
    }

    // Removes the device subtree (the composite parent for a composite function) and
    // re-enumerates its parent so Windows binds the driver again.
    internal static string Restart(string instanceId, bool composite)
    {
        if (CM_Locate_DevNodeW(out uint node, instanceId, CmLocateDevnodeNormal) != CrSuccess) return "not-found";
        // For a composite function the subtree removed is the parent USB device, so every
        // interface is bound again.
        if (composite && CM_Get_Parent(out uint parent, node, CmLocateDevnodeNormal) == CrSuccess) node = parent;
        // The parent is looked up before the removal, since the removed node cannot be used to
        // find it afterwards.
        if (CM_Get_Parent(out uint rebindRoot, node, CmLocateDevnodeNormal) != CrSuccess) return "no-parent";
        var veto = new StringBuilder(260);
        // CmRemoveUiNotOk stops any UI from showing; if a veto happens, its type is written into
        // the result string.
        uint r = CM_Query_And_Remove_SubTreeW(node, out int vetoType, veto, veto.Capacity, CmRemoveUiNotOk);
        if (r != CrSuccess)
        {
            // When removal is vetoed, fall back to pnputil restarting the device itself.
            int pnp = RunPnputil("/restart-device", instanceId);
            if (pnp != 0) return $"remove-vetoed:{vetoType}:{r};pnputil:{pnp}";
            return $"restarted-pnputil(remove-vetoed:{vetoType})";
        }
        r = CM_Reenumerate_DevNode(rebindRoot, CmReenumerateSynchronous);
        if (r != CrSuccess) return $"reenumerate-failed:{r}";
        return "restarted";
    }
}
