/*
 * Supplies extension overloads for string and dictionary calls, each implemented with members that
 * .NET Framework already has, such as IndexOf and TryGetValue.
 */
using System;
using System.Collections.Generic;

namespace ZaldeFen;

// String and dictionary helpers that .NET Framework does not provide.
static class NetFrameworkStringExtensions
{
    public static bool Contains(this string s, string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;

    /// <summary>
    /// On an empty string this and EndsWith return false instead of indexing past the end.
    /// </summary>
    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

    public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;

    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey key, TValue fallback)
        => d.TryGetValue(key, out var value) ? value : fallback;
}
