/*
 * Carries one mod search hit, with a compact download count for display.
 */
namespace LanraLix.Core.Launcher;

/// <summary>Mod item returned by a mod search.</summary>
public sealed record ModSearchResult(
    string ProjectId, string Title, string Slug,
    string Description, string IconUrl,
    long Downloads, string Author)
{
    /// <summary>
    /// For example, 1_500_000 shows as 1.5M, 2_340 as 2.3k, and 999 as 999.
    /// </summary>
    public string DownloadsText => Downloads >= 1_000_000
        ? $"{Downloads / 1_000_000.0:0.#}M"
        : Downloads >= 1_000
            ? $"{Downloads / 1_000.0:0.#}k"
            : Downloads.ToString();
}
