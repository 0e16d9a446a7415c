using System;
using System.Collections.Generic;
using System.Linq;
namespace ZaldeFen.Core
{
    public static class PolicyBlock
    {
        public const string Code = "blocked_by_policy";
        /// <summary>
        /// Native error numbers treated as a policy block; any code not in this set is reported as
        /// an ordinary failure.
        /// </summary>
        static readonly HashSet<int> Codes = new HashSet<int> { 786, 1260, 4550, 4551, 4552, 4553, 4554, 4555, 4556, 4557, 4558, 4559, 4580, 4581, 4582 };
        public static bool IsPolicyError(int nativeErrorCode) { return Codes.Contains(nativeErrorCode); }
        // what Windows says when Smart App Control or an application control policy stops a file from running/loading
        public static bool IsPolicyText(string? line) {
            if (string.IsNullOrEmpty(line)) return false;
            return line.Contains("Application Control policy has blocked", StringComparison.OrdinalIgnoreCase)
                || line.Contains("blocked by group policy", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Smart App Control", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the first blocked file named by the driver output, or null when no line carries
        /// policy wording; later lines are not read.
        /// </summary>
        public static string? BlockedFileFromDriverOutput(IEnumerable<string> lines) {
            foreach (var line in lines) {
                if (!IsPolicyText(line)) continue;
                // A policy line that mentions "installer" is blamed on installer_x64.exe, and any
                // other policy line on wdi-simple.exe.
                return line.Contains("installer", StringComparison.OrdinalIgnoreCase) ? "installer_x64.exe" : "wdi-simple.exe";
            }
            return null;
        }
        /// <summary>
        /// A null or blank file name falls back to the generic wording "a part of ZaldeFen".
        /// </summary>
        public static string Message(string? file) =>
            "Windows Smart App Control (or an application control policy) blocked " +
            (string.IsNullOrWhiteSpace(file) ? "a part of ZaldeFen" : file) +
            ". The signed release of ZaldeFen fixes this; until then this receiver can't run.";
    }
}
