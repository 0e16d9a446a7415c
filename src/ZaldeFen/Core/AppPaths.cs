using System;
using System.IO;

namespace ZaldeFen.Core;

/// Filesystem locations for the WelmeRen desktop application.
///
/// All state lives under `%PROGRAMDATA%\WelmeRen`, never beside the binary.
static class AppPaths
{
    static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string AgentData => Path.Combine(CommonData, "WelmeRen");

    public static string ReceiverDriverRepairReport => Path.Combine(AgentData, "receiver-driver-repair.json");

    /// Machine-wide directory holding the driver helper the repair runs.
    public static string DriverDirectory { get; set; } = Path.Combine(AgentData, "driver-setup");
}
