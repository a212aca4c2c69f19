/*
 * Turns a game version string into a numeric key built from its first two numeric parts, for
 * ordering versions.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LanraLix.Core.Models;

/// <summary>
/// 游戏版本号的比较键。
/// </summary>
public static class VersionCompatibility
{
    /// <summary>
    /// "1.8.9" → 1.08，"1.13" → 1.13，"1.20.1" → 1.20（主版本 + 次版本/100）；不是版本号时返回 false。
    /// </summary>
    public static bool TryParseVersionKey(string? version, out double key)
    {
        key = 0;
        // Only the first two parts are read and leading whitespace is allowed, so "1.20.1-pre1"
        // gives 1.2 and "b1.7" fails.
        var match = Regex.Match(version ?? string.Empty, @"^\s*(\d+)\.(\d+)");
        if (!match.Success)
        {
            return false;
        }

        key = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)
            + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) / 100.0;
        return true;
    }
}
