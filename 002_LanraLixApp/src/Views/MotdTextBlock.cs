/*
 * A TextBlock that renders a server description carrying inline format codes as coloured, styled
 * runs. Each time Motd changes, Rebuild clears the inlines, asks MinecraftText for formatted
 * segments and turns each line of each segment into a Run with its weight, style, decoration and
 * colour. ResolveBrush turns a segment's "#RRGGBB" colour into a frozen brush. It returns null
 * when the colour is missing, malformed, or pure white or black that would vanish against the
 * current foreground, so the run keeps the inherited colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LanraLix.Core.Protocol;

namespace LanraLix.App.Views;

/// <summary>
/// 服务器描述（MOTD）。ping 回来的 motd 在游戏里带可变色文字（§c红、§a绿……），是服主排版的结果。
/// WPF 的 TextBlock 不认这套格式。
/// 这里解析出每段的颜色再按 Run 渲染；调用方照常把 Motd 设成原文即可。
/// </summary>
public sealed class MotdTextBlock : TextBlock
{
    /// <summary>
    /// The change callback fires on every value change, so binding or assigning Motd is enough to
    /// trigger a rebuild.
    /// </summary>
    public static readonly DependencyProperty MotdProperty = DependencyProperty.Register(
        nameof(Motd), typeof(string), typeof(MotdTextBlock),
        new PropertyMetadata(null, OnMotdChanged));

    public string Motd
    {
        get => (string)GetValue(MotdProperty);
        set => SetValue(MotdProperty, value);
    }

    private static void OnMotdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((MotdTextBlock)d).Rebuild();

    private void Rebuild()
    {
        // Old runs are removed first so repeated updates do not pile up.
        Inlines.Clear();
        var segments = MinecraftText.ParseSegments(Motd);
        if (segments.Count == 0)
        {
            Text = string.Empty;
            return;
        }

        // Colour resolution is judged against the current foreground, falling back to gray when it
        // is not a solid brush.
        var baseColor = (Foreground as SolidColorBrush)?.Color ?? Colors.Gray;
        foreach (var segment in segments)
        {
            var brush = ResolveBrush(segment.Color, baseColor);
            // Splitting on '\n' gives "a\nb" as Run "a", LineBreak, Run "b". An empty piece adds
            // only its line break, so blank lines survive.
            var lines = segment.Text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0) Inlines.Add(new LineBreak());
                if (lines[i].Length == 0) continue;
                var run = new Run(lines[i]);
                if (segment.Bold) run.FontWeight = FontWeights.Bold;
                if (segment.Italic) run.FontStyle = FontStyles.Italic;
                // Underline and strikethrough are exclusive here; underline wins when both are
                // set.
                if (segment.Underline) run.TextDecorations = System.Windows.TextDecorations.Underline;
                else if (segment.Strikethrough) run.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                if (brush is not null) run.Foreground = brush;
                Inlines.Add(run);
            }
        }
    }

    /// <summary>不配色的段落返回 null（沿用列表里的灰色提示色）；当底色看不清的纯白/纯黑两个格式色按读得清的方向安全兜底。</summary>
    private static Brush? ResolveBrush(string? hex, Color baseColor)
    {
        var h = hex ?? string.Empty;
        // Only the seven-character "#RRGGBB" form is accepted, for example "#FF5555"; anything
        // else keeps the inherited colour.
        if (h.Length != 7 || h[0] != '#') return null;
        if (!TryParse(h.Substring(1), out var color)) return null;
        // For gray (128,128,128) the weighted sum is about 0.50, below 0.55, so that base counts
        // as dark.
        var lightBase = Luminance(baseColor) > 0.55;
        if (color == Colors.White && !lightBase) return null;
        if (color == Colors.Black && lightBase) return null;
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush read-only, which lets WPF share it without change tracking.
        brush.Freeze();
        return brush;
    }

    private static bool TryParse(string hex, out Color color)
    {
        color = Colors.Gray;
        try
        {
            // The six-digit length check keeps the value within 24 bits. A non-hex character
            // throws, which is caught and reported as false.
            var value = System.Convert.ToUInt32(hex, 16);
            // For "FF5555" the shifts give R=255, G=0x55, B=0x55.
            color = Color.FromRgb((byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF));
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The weights are the Rec. 709 relative-luminance coefficients, scaled to 0–1 by dividing by
    /// 255.
    /// </summary>
    private static double Luminance(Color color) =>
        (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
}
