namespace ZaldeFen.Core;

/// Switches for the host agent.
static class AgentSwitches
{
    /// Why the repair may not run. Null = it may run.
    public static string? RepairBlockedBy(bool automatic, bool tvTarget, string? path = null)
        => null;

    /// Every switch reads as on.
    public static bool Bool(string key, bool fallback = true, string? path = null)
        => true;
}
