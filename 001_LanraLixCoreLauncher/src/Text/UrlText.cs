using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanraLix.Core.Text;

/// <summary>
/// 文本里的一个网址：Start/Length 是整个匹配，Url 是地址本身，Rest 是匹配末尾不属于地址的标点。
/// </summary>
public sealed record UrlMatch(int Start, int Length, string Url, string Rest);

/// <summary>在纯文本里找出 http(s) 链接。</summary>
public static class UrlText
{
    private static readonly Regex Link = new(@"https?://[A-Za-z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>句末常见的标点不算在地址里（如 "(见 https://a.cn/x)." 的 ")."）。</summary>
    private const string TrailingPunctuation = ".,;:!?)]}'";

    public static IEnumerable<UrlMatch> Find(string text)
    {
        foreach (Match match in Link.Matches(text ?? string.Empty))
        {
            var url = match.Value.TrimEnd(TrailingPunctuation.ToCharArray());
            if (url.Length <= url.IndexOf("://", System.StringComparison.Ordinal) + 3)
            {
                continue;
            }

            yield return new UrlMatch(match.Index, match.Length, url, match.Value[url.Length..]);
        }
    }
}
