/*
 * Resolves a theme mode string to light or dark, then writes that palette's colors as frozen
 * brushes into the running application's resources. Apply resolves first and stores the result in
 * Applied before checking for an application, so Applied can hold a theme that was never painted.
 * The system mode is resolved by reading the current user's Windows personalization setting, and
 * any unrecognized mode becomes light. Both palettes define the same keys, so switching themes
 * overwrites every brush the previous theme wrote.
 */
using System.Windows;
using System.Windows.Media;
using LanraLix.Core.Compat;

namespace LanraLix.App.Services;

/// <summary>受支持的主题配色。</summary>
internal static class ThemeManager
{
    /// <summary>
    /// Values are lowercase because Resolve trims and lowercases its input before matching, so "
    /// Dark " resolves to dark.
    /// </summary>
    public const string Light = "light";
    public const string Dark = "dark";
    public const string System = "system";

    /// <summary>当前生效的主题模式（Light / Dark）。</summary>
    public static string Applied { get; private set; } = Light;

    /// <summary>把 <paramref name="mode"/> 解析成实际配色并填入 Application.Resources。</summary>
    public static void Apply(string mode)
    {
        var resolved = Resolve(mode);
        // Set even when no application is running, so callers can read the resolved theme without
        // a UI.
        Applied = resolved;
        var application = Application.Current;
        if (application is null)
        {
            return;
        }

        // Resolve only ever returns Dark or Light, so any result other than Dark selects the light
        // palette.
        var palette = resolved == Dark ? DarkPalette : LightPalette;
        foreach (var (key, hex) in palette)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush is immutable and can be shared across threads and resource lookups
            // without change tracking.
            brush.Freeze();
            // Assigning by key replaces the brush stored by an earlier Apply rather than adding a
            // second entry.
            application.Resources[key] = brush;
        }
    }

    /// <summary>解析 "system" → 跟随系统的 Light/Dark（读注册表 AppsUseLightTheme）。</summary>
    public static string Resolve(string? mode) => (mode ?? Light).Trim().ToLowerInvariant() switch
    {
        Dark => Dark,
        System => IsSystemDark() ? Dark : Light,
        _ => Light,
    };

    private static bool IsSystemDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // A stored value of 0 means light apps are off, so the theme is dark; a missing key,
            // missing value or non-integer value counts as light.
            return value is int lightTheme && lightTheme == 0;
        }
        catch (Exception)
        {
            // Any registry failure also falls back to light.
            return false;
        }
    }

    /// <summary>Hex（#RRGGBB）配色，键为资源键名。</summary>
    private static readonly Dictionary<string, string> LightPalette = new(StringComparer.Ordinal)
    {
        ["BgBrush"] = "#EEF3FB",
        ["SurfaceBrush"] = "#FFFFFF",
        ["SurfaceHoverBrush"] = "#E7EEF9",
        ["BorderBrush2"] = "#DAE4F2",
        ["DividerBrush"] = "#E6EDF7",
        ["TextPrimaryBrush"] = "#0F172B",
        ["TextSecondaryBrush"] = "#556180",
        ["TextMutedBrush"] = "#8395B0",
        ["AccentBrush"] = "#2B7FFF",
        ["AccentHoverBrush"] = "#155DFC",
        ["AccentSoftBrush"] = "#E6EFFF",
        ["AccentSoftHoverBrush"] = "#D6E5FF",
        ["AccentDisabledBrush"] = "#C3D6F7",
        ["SuccessBrush"] = "#009966",
        ["WarningBrush"] = "#FE9A00",
        ["DangerBrush"] = "#E7000B",
        ["ScrollThumbBrush"] = "#C2CCDB",
        ["ScrollThumbHoverBrush"] = "#98A7BE"
    };

    private static readonly Dictionary<string, string> DarkPalette = new(StringComparer.Ordinal)
    {
        ["BgBrush"] = "#0F1626",
        ["SurfaceBrush"] = "#172034",
        ["SurfaceHoverBrush"] = "#1F2B41",
        ["BorderBrush2"] = "#2C3B55",
        ["DividerBrush"] = "#243149",
        ["TextPrimaryBrush"] = "#E9EFF9",
        ["TextSecondaryBrush"] = "#AAB9CF",
        ["TextMutedBrush"] = "#7E90A9",
        ["AccentBrush"] = "#4C93FF",
        ["AccentHoverBrush"] = "#79AEFF",
        ["AccentSoftBrush"] = "#1D2C49",
        ["AccentSoftHoverBrush"] = "#243659",
        ["AccentDisabledBrush"] = "#2E4062",
        ["SuccessBrush"] = "#34C88A",
        ["WarningBrush"] = "#F2A93B",
        ["DangerBrush"] = "#FF5C5C",
        ["ScrollThumbBrush"] = "#33425C",
        ["ScrollThumbHoverBrush"] = "#46597A"
    };
}
