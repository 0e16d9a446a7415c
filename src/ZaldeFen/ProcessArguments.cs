using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ZaldeFen;

// Builds quoted argument lines for child processes and kills a child together with its
// descendants when its deadline passes.
static class ProcessArguments
{
    internal static void Set(ProcessStartInfo start, IEnumerable<string> arguments)
    {
        start.Arguments = string.Join(" ", arguments.Select(Quote));
    }

    internal static void KillTree(Process process)
    {
        try
        {
            using var kill = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                $"/PID {process.Id} /T /F") { UseShellExecute = false, CreateNoWindow = true });
            // Waits up to 15 s for taskkill. Process.Kill below then ends the root process if
            // taskkill missed it.
            kill?.WaitForExit(15000);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        try { if (!process.HasExited) process.Kill(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    // Quote for CreateProcess per the MSVCRT rules: backslashes before a quote are doubled and
    // the quote escaped, so the child sees exactly the argument that was passed.
    internal static string Quote(string value)
    {
        // An empty argument is always quoted as "", so it still counts as an argument.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\') { backslashes++; continue; }
            // For example a\"b is written as "a\\\"b": the one backslash becomes two, plus one
            // more to escape the quote.
            if (ch == '"') { quoted.Append('\\', backslashes * 2 + 1); quoted.Append('"'); }
            else { quoted.Append('\\', backslashes); quoted.Append(ch); }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote, for example
        // C:\dir\ becomes "C:\dir\\".
        quoted.Append('\\', backslashes * 2);
        return quoted.Append('"').ToString();
    }
}
