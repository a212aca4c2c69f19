/*
 * Turns a markup string into styled WPF inlines. The string is first passed through
 * MarkdownSupport.ToMarkup, then scanned tag by tag. Counters for b, i and u track the current
 * formatting, and text between tags becomes runs. Text inside an anchor is buffered until the
 * anchor closes and is then emitted as one hyperlink. Anchor targets are reduced to absolute http
 * or https addresses where possible, with BaseUrl as the fallback. Hyperlink clicks are reported
 * through LinkClicked instead of being navigated.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LanraLix.Core.Text;

namespace LanraLix.App.Views;

/// <summary>
/// A TextBlock that renders the lightweight HTML produced by
/// <see cref="MarkdownSupport"/> (bold / italic / underline / links) as actual
/// inlines.
/// </summary>
public sealed class MarkupTextBlock : TextBlock
{
    /// <summary>
    /// Setting either property rebuilds all inlines from scratch, so Markup and BaseUrl can be
    /// assigned in any order.
    /// </summary>
    public static readonly DependencyProperty MarkupProperty =
        DependencyProperty.Register(nameof(Markup), typeof(string), typeof(MarkupTextBlock),
            new PropertyMetadata(string.Empty, OnContentChanged));

    public static readonly DependencyProperty BaseUrlProperty =
        DependencyProperty.Register(nameof(BaseUrl), typeof(string), typeof(MarkupTextBlock),
            new PropertyMetadata(string.Empty, OnContentChanged));

    /// <summary>
    /// Raised with the hyperlink's target string when a hyperlink requests navigation; the
    /// navigation itself is marked handled.
    /// </summary>
    public event EventHandler<string>? LinkClicked;

    public string Markup
    {
        get => (string)GetValue(MarkupProperty);
        set => SetValue(MarkupProperty, value);
    }

    public string BaseUrl
    {
        get => (string)GetValue(BaseUrlProperty);
        set => SetValue(BaseUrlProperty, value);
    }

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((MarkupTextBlock)d).Rebuild();

    /// <summary>
    /// Clears the inlines and re-parses the whole markup on every call. Nothing from an earlier
    /// build is kept.
    /// </summary>
    private void Rebuild()
    {
        Inlines.Clear();
        // Entities are decoded in the text between tags, not before the tags are found, so an
        // escaped "&lt;" is shown rather than read as a tag.
        string raw = MarkdownSupport.ToMarkup(Markup ?? string.Empty);
        if (raw.Length == 0) return;

        // Formatting is held as nesting counts rather than flags, so "<b><b>x</b>y</b>" keeps y
        // bold until the outer tag closes.
        int bold = 0, italic = 0, underline = 0, lastIndex = 0;
        // linkHref being non-null means an anchor is open; from then on, text and breaks collect
        // in linkBuffer instead of becoming inlines.
        string? linkHref = null;
        StringBuilder? linkBuffer = null;

        // Each match spans from a '<' to the next '>'. Text between matches is handled before the
        // tag itself, so inlines stay in document order.
        foreach (Match m in Regex.Matches(raw, "<[^>]*>", RegexOptions.Singleline))
        {
            if (m.Index > lastIndex)
            {
                string content = System.Net.WebUtility.HtmlDecode(raw.Substring(lastIndex, m.Index - lastIndex));
                // Buffered link text takes its formatting when the anchor closes, not when the
                // text is read.
                if (linkHref != null) linkBuffer!.Append(content);
                else AddRun(content, bold > 0, italic > 0, underline > 0);
            }

            // Only the leading name and an optional slash are read; attributes are ignored here.
            // Comments such as "<!-- -->" fail this match and are skipped, though their span still
            // advances lastIndex.
            Match tag = Regex.Match(m.Value, "^<\\s*(/?)\\s*([a-zA-Z][a-zA-Z0-9]*)", RegexOptions.Singleline);
            if (tag.Success)
            {
                bool closing = tag.Groups[1].Value.Length > 0;
                string name = tag.Groups[2].Value.ToLowerInvariant();
                switch (name)
                {
                    case "b":
                        if (!closing)
                        {
                            bold++;
                        }
                        else
                        {
                            // Clamping at zero stops a stray closing tag from pushing the count
                            // negative and cancelling a later opening tag.
                            bold = Math.Max(0, bold - 1);
                        }

                        break;
                    case "i":
                        if (!closing)
                        {
                            italic++;
                        }
                        else
                        {
                            italic = Math.Max(0, italic - 1);
                        }

                        break;
                    case "u":
                        if (!closing)
                        {
                            underline++;
                        }
                        else
                        {
                            underline = Math.Max(0, underline - 1);
                        }

                        break;
                    case "br":
                        if (linkHref == null) Inlines.Add(new LineBreak());
                        else linkBuffer!.Append('\n');
                        break;
                    case "a":
                        if (!closing)
                        {
                            // A second opening anchor before a close replaces the pending target
                            // and discards text buffered so far.
                            linkHref = NormalizeHref(m.Value);
                            linkBuffer = new StringBuilder();
                        }
                        else if (linkHref != null)
                        {
                            // Whitespace-only link text produces no hyperlink at all, so an empty
                            // anchor leaves nothing visible.
                            string linkText = linkBuffer!.ToString().Trim();
                            if (linkText.Length > 0) AddHyperlink(linkText, linkHref, bold > 0, italic > 0, underline > 0);
                            linkHref = null;
                            linkBuffer = null;
                        }

                        break;
                    default:
                        // Block-level closings add a line break, except when nothing has been
                        // rendered yet, so leading blocks do not start with a blank line.
                        if (closing && Inlines.Count > 0 && name is "p" or "div" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6")
                        {
                            Inlines.Add(new LineBreak());
                        }

                        break;
                }
            }

            lastIndex = m.Index + m.Length;
        }

        if (lastIndex < raw.Length)
        {
            string content = System.Net.WebUtility.HtmlDecode(raw.Substring(lastIndex));
            if (linkHref != null) linkBuffer!.Append(content);
            else AddRun(content, bold > 0, italic > 0, underline > 0);
        }

        // An anchor left unclosed at the end still shows its buffered text, as a plain run that
        // can still have URLs detected.
        if (linkHref != null && linkBuffer!.Length > 0)
        {
            AddRun(linkBuffer.ToString(), bold > 0, italic > 0, underline > 0);
        }
    }

    /// <summary>
    /// Resolution order: take the href value, either quoted or bare, and entity-decode it. For the
    /// one redirect host compared below, unwrap its encoded target. Next, accept the href itself if
    /// it is absolute http or https. Otherwise, resolve it against BaseUrl. As a last resort,
    /// return BaseUrl. The result is null only when none of these gives a web address.
    /// </summary>
    private string? NormalizeHref(string tag)
    {
        Match m = Regex.Match(tag, "\\bhref\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success) return NormalizeWebUrl(BaseUrl);

        string raw = m.Groups[1].Success ? m.Groups[1].Value
            : m.Groups[2].Success ? m.Groups[2].Value
            : m.Groups[3].Value;
        string href = System.Net.WebUtility.HtmlDecode(raw).Trim();
        if (href.Length == 0) return NormalizeWebUrl(BaseUrl);
        // Protocol-relative hrefs such as "//example.org/a" are given an https scheme so they
        // parse as absolute.
        if (href.StartsWith("//", StringComparison.Ordinal)) href = "https:" + href;

        if (Uri.TryCreate(href, UriKind.Absolute, out Uri? uri) && string.Equals(uri.Host, "link.mcmod.cn", StringComparison.OrdinalIgnoreCase))
        {
            // Only a path of exactly two segments, "target/<value>", is unwrapped; any other path
            // on that host falls through to normal handling.
            string[] parts = uri.AbsolutePath.Trim('/').Split('/');
            if (parts.Length == 2 && string.Equals(parts[0], "target", StringComparison.OrdinalIgnoreCase) && TryDecodeBase64Url(parts[1], out string decoded))
            {
                string? normalized = NormalizeWebUrl(decoded);
                if (normalized != null) return normalized;
            }
        }

        string? normalizedHref = NormalizeWebUrl(href);
        if (normalizedHref != null) return normalizedHref;
        // A relative href such as "page/2" is resolved against an absolute BaseUrl, and only an
        // http or https result is kept.
        if (!string.IsNullOrWhiteSpace(BaseUrl) && Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri? baseUri) &&
            Uri.TryCreate(baseUri, href, out Uri? resolved) &&
            (resolved.Scheme == Uri.UriSchemeHttp || resolved.Scheme == Uri.UriSchemeHttps))
        {
            return resolved.ToString();
        }

        return NormalizeWebUrl(BaseUrl);
    }

    /// <summary>
    /// Returns the parsed address in canonical form, or null for empty input or any scheme other
    /// than http or https.
    /// </summary>
    private static string? NormalizeWebUrl(string? raw)
    {
        string value = (raw ?? string.Empty).Trim();
        if (value.Length == 0) return null;
        if (value.StartsWith("//", StringComparison.Ordinal)) value = "https:" + value;
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.ToString()
            : null;
    }

    private static bool TryDecodeBase64Url(string value, out string decoded)
    {
        decoded = string.Empty;
        try
        {
            // Converts the URL-safe alphabet back to standard Base64 and pads to a multiple of
            // four. For example, a length of 6 gets (4 - 6 % 4) % 4 = 2 '=' characters, while a
            // length of 8 gets none.
            string base64 = value.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Trim();
            return decoded.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Splits decoded text around the URLs that UrlText.Find reports. Each URL becomes a hyperlink,
    /// and any match.Rest is added as plain text right after it.
    /// </summary>
    private void AddRun(string content, bool bold, bool italic, bool underline)
    {
        if (content.Length == 0) return;

        int lastIndex = 0;
        foreach (UrlMatch match in UrlText.Find(content))
        {
            if (match.Start > lastIndex) AddPlainRun(content.Substring(lastIndex, match.Start - lastIndex), bold, italic, underline);
            string url = match.Url;
            AddHyperlink(url, url, bold, italic, underline);
            if (match.Rest.Length > 0) AddPlainRun(match.Rest, bold, italic, underline);
            lastIndex = match.Start + match.Length;
        }

        if (lastIndex < content.Length) AddPlainRun(content.Substring(lastIndex), bold, italic, underline);
    }

    private void AddHyperlink(string text, string url, bool bold, bool italic, bool underline)
    {
        if (text.Length == 0) return;
        // Hyperlinks are always blue and underlined, whatever the underline flag says. The bold
        // and italic flags still apply.
        var hyperlink = new Hyperlink(new Run(text))
        {
            NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out Uri? link) ? link : null,
            Foreground = Brushes.DodgerBlue,
            TextDecorations = System.Windows.TextDecorations.Underline,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal
        };
        // The handler captures the url string rather than NavigateUri, so LinkClicked receives the
        // text even when it did not parse as an absolute Uri.
        hyperlink.RequestNavigate += (_, e) =>
        {
            e.Handled = true;
            LinkClicked?.Invoke(this, url);
        };
        Inlines.Add(hyperlink);
    }

    private void AddPlainRun(string content, bool bold, bool italic, bool underline)
    {
        if (content.Length == 0) return;
        var run = new Run(content)
        {
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal
        };
        // Underline is set only when requested, so plain runs keep their default decorations
        // otherwise.
        if (underline) run.TextDecorations = System.Windows.TextDecorations.Underline;
        Inlines.Add(run);
    }
}
