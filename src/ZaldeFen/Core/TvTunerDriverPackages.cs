/*
 * Parses Windows INF text into InfPackageInfo and decides whether a driver-store package is a
 * Realtek TV-tuner package for the receiver PIDs. Parse reads line by line, tracking the current
 * [section], saving Strings and Version entries, gathering AddService names and hardware ids.
 * After the whole text is read it expands %token% references in Provider and Class from Strings.
 * IsRealtekTvTunerPackage then applies its checks to those parsed fields.
 */
namespace ZaldeFen.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>Metadata parsed from an INF package in the Windows driver store.</summary>
public sealed record InfPackageInfo(
    string PublishedName,
    string Provider,
    string Class,
    string DriverVer,
    string[] HardwareIds,
    string[] Services);

public static class TvTunerDriverPackages
{
    /// <summary>
    /// Accepts published names such as "oem12.inf".
    /// </summary>
    static readonly Regex PublishedNameRe = new(@"^oem\d+\.inf$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The negative lookahead rejects longer PIDs such as PID_28320.
    /// </summary>
    static readonly Regex ReceiverHwidRe = new(@"USB\\VID_0BDA&PID_(2832|2838)(?![0-9A-F])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures an id together with any "&amp;"-suffixes, such as "&amp;MI_00".
    /// </summary>
    static readonly Regex HwidRe = new(@"USB\\VID_[0-9A-F]+&PID_[0-9A-F]+(&[A-Z0-9_]+)*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex TvServiceRe = new(@"^RTL28[0-9A-Z]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static InfPackageInfo Parse(string publishedName, string infText)
    {
        var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var version = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var hwids = new List<string>();
        var services = new List<string>();
        var section = "";

        // Splits on '\n' only; the Trim below removes any leftover '\r'.
        foreach (var rawLine in infText.Split('\n'))
        {
            var line = StripComment(rawLine).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Lines after a header belong to that section until the next header.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }

            // A line without '=' gets an empty key and its whole text as value, so it is neither
            // stored nor scanned for hardware ids; eq == 0 is excluded in the same way.
            var eq = line.IndexOf('=');
            var key = eq < 0 ? "" : line[..eq].Trim();
            var value = eq < 0 ? line : line[(eq + 1)..].Trim();

            // A repeated key overwrites the earlier value.
            if (section.Equals("Strings", StringComparison.OrdinalIgnoreCase) && eq > 0)
            {
                strings[key] = Unquote(value);
            }
            else if (section.Equals("Version", StringComparison.OrdinalIgnoreCase) && eq > 0)
            {
                version[key] = value;
            }

            // AddService is matched in every section, and the first comma field is the name:
            // "AddService = RTL2832UBDA, 0x2, Svc" gives "RTL2832UBDA".
            if (key.Equals("AddService", StringComparison.OrdinalIgnoreCase))
            {
                var name = Unquote(value.Split(',')[0].Trim());
                if (name.Length > 0 && !services.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    services.Add(name);
                }
            }
            else if (eq > 0)
            {
                // Ids are gathered from values in every section and stored uppercase, with
                // duplicates detected case-insensitively.
                foreach (Match m in HwidRe.Matches(value))
                {
                    if (!hwids.Contains(m.Value, StringComparer.OrdinalIgnoreCase))
                    {
                        hwids.Add(m.Value.ToUpperInvariant());
                    }
                }
            }
        }

        // Runs after the whole file is parsed, so a Strings section may come after Version;
        // unknown tokens are left as they are, and DriverVer is never expanded.
        string Expand(string v)
        {
            v = Unquote(v);
            return Regex.Replace(v, @"%([^%]+)%", m =>
                strings.TryGetValue(m.Groups[1].Value, out var s) ? s : m.Value);
        }

        return new InfPackageInfo(
            publishedName,
            Expand(version.GetValueOrDefault("Provider", "")),
            Expand(version.GetValueOrDefault("Class", "")),
            version.GetValueOrDefault("DriverVer", ""),
            hwids.ToArray(),
            services.ToArray());
    }

    /// <summary>Realtek TV package, not libwdi's identical WinUSB package.</summary>
    public static bool IsRealtekTvTunerPackage(InfPackageInfo p) =>
        PublishedNameRe.IsMatch(p.PublishedName) &&
        p.Provider.Contains("Realtek", StringComparison.OrdinalIgnoreCase) &&
        !p.Provider.Contains("libwdi", StringComparison.OrdinalIgnoreCase) &&
        p.Class.Equals("MEDIA", StringComparison.OrdinalIgnoreCase) &&
        p.HardwareIds.Any(h => ReceiverHwidRe.IsMatch(h)) &&
        p.Services.Length > 0 &&
        p.Services.All(s => TvServiceRe.IsMatch(s));

    /// <summary>Remove a ';' comment that is not inside a quoted value.</summary>
    private static string StripComment(string line)
    {
        // Every quote flips the state, so "Provider = \"A;B\" ; note" keeps "A;B" and drops the
        // trailing comment.
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                quoted = !quoted;
            }
            else if (line[i] == ';' && !quoted)
            {
                return line[..i];
            }
        }
        return line;
    }

    /// <summary>
    /// Removes one pair of quotes only when both ends have one; a lone quote character stays
    /// unchanged.
    /// </summary>
    private static string Unquote(string s) =>
        s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;
}
