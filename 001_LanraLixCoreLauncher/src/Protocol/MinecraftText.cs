using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace LanraLix.Core.Protocol;

/// <summary>MOTD 的一段：同一颜色与样式的连续文字。</summary>
public sealed record MinecraftTextSegment(string Text, string? Color, bool Bold, bool Italic, bool Underline, bool Strikethrough);

/// <summary>
/// Minecraft 文本：§ 格式码与聊天组件 JSON。
/// </summary>
public static class MinecraftText
{
    private const string Codes = "0123456789abcdef";

    private static readonly string[] Colors =
    {
        "#000000", "#0000AA", "#00AA00", "#00AAAA", "#AA0000", "#AA00AA", "#FFAA00", "#AAAAAA",
        "#555555", "#5555FF", "#55FF55", "#55FFFF", "#FF5555", "#FF55FF", "#FFFF55", "#FFFFFF",
    };

    private static readonly string[] ColorNames =
    {
        "black", "dark_blue", "dark_green", "dark_aqua", "dark_red", "dark_purple", "gold", "gray",
        "dark_gray", "blue", "green", "aqua", "red", "light_purple", "yellow", "white",
    };

    /// <summary>按 § 格式码切段：颜色码会清掉之前的样式，§r 全部复位。</summary>
    public static IReadOnlyList<MinecraftTextSegment> ParseSegments(string? text)
    {
        var segments = new List<MinecraftTextSegment>();
        var current = new StringBuilder();
        string? color = null;
        bool bold = false, italic = false, underline = false, strike = false;

        void Flush()
        {
            if (current.Length > 0)
            {
                segments.Add(new MinecraftTextSegment(current.ToString(), color, bold, italic, underline, strike));
                current.Clear();
            }
        }

        var source = text ?? string.Empty;
        for (var i = 0; i < source.Length; i++)
        {
            if (source[i] != '§' || i + 1 >= source.Length)
            {
                current.Append(source[i]);
                continue;
            }

            var code = char.ToLowerInvariant(source[++i]);
            Flush();
            var colorIndex = Codes.IndexOf(code);
            if (colorIndex >= 0 || code == 'r')
            {
                color = colorIndex >= 0 ? Colors[colorIndex] : null;
                bold = italic = underline = strike = false;
            }
            else if (code == 'l') bold = true;
            else if (code == 'o') italic = true;
            else if (code == 'n') underline = true;
            else if (code == 'm') strike = true;
        }

        Flush();
        return segments;
    }

    /// <summary>把聊天组件（字符串、对象或数组）转成带 § 格式码的文字。</summary>
    internal static string FromComponent(JsonElement component)
    {
        var builder = new StringBuilder();
        Append(component, builder, new Style(null, false, false, false, false));
        return builder.ToString();
    }

    private sealed record Style(string? Color, bool Bold, bool Italic, bool Underline, bool Strikethrough);

    private static void Append(JsonElement component, StringBuilder builder, Style inherited)
    {
        switch (component.ValueKind)
        {
            case JsonValueKind.String:
                AppendText(component.GetString() ?? string.Empty, builder, inherited);
                return;
            case JsonValueKind.Array:
                foreach (var item in component.EnumerateArray())
                {
                    Append(item, builder, inherited);
                }

                return;
            case JsonValueKind.Object:
                var style = new Style(
                    component.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : inherited.Color,
                    Flag(component, "bold", inherited.Bold),
                    Flag(component, "italic", inherited.Italic),
                    Flag(component, "underlined", inherited.Underline),
                    Flag(component, "strikethrough", inherited.Strikethrough));
                if (component.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                {
                    AppendText(text.GetString() ?? string.Empty, builder, style);
                }

                if (component.TryGetProperty("extra", out var extra))
                {
                    Append(extra, builder, style);
                }

                return;
        }
    }

    private static bool Flag(JsonElement component, string name, bool inherited)
        => component.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : inherited;

    private static void AppendText(string text, StringBuilder builder, Style style)
    {
        if (text.Length == 0)
        {
            return;
        }

        var colorIndex = System.Array.IndexOf(ColorNames, style.Color);
        builder.Append(colorIndex >= 0 ? "§" + Codes[colorIndex] : "§r");
        if (style.Bold) builder.Append("§l");
        if (style.Italic) builder.Append("§o");
        if (style.Underline) builder.Append("§n");
        if (style.Strikethrough) builder.Append("§m");
        builder.Append(text);
    }
}
