/*
 * Decides before launch whether a Java major version can run a given mod loader. Check applies its
 * rules in a fixed order and returns the first failure with a Chinese reason: no loader or version
 * skips every check, pre-1.13 Forge needs exactly Java 8, then the loader's minimum applies, then
 * its ceiling. The ceiling comes from comparing packed loader-version integers against fixed
 * thresholds.
 */
using System.Linq;
using LanraLix.Core.Models;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 模组加载器 ↔ Java 兼容检查（游戏启动前先查这个）。
/// </summary>
public static class LoaderCompatibility
{
    /// <summary>加载器能跑的最高 Java 主版本。</summary>
    public static int MaxSupportedJava(string loader, string loaderVersion)
    {
        var key = VersionKey(loaderVersion);
        // Fabric 0.17.0 and later allows Java 25, 0.16.9 up to 0.17.0 allows 24, and older
        // versions allow 22; Quilt 0.24.0 and later allows 22, and older versions allow 21; any
        // other loader, Forge included, has no ceiling.
        return loader switch
        {
            "Fabric" => key >= VersionKey("0.17.0") ? 25
                      : key >= VersionKey("0.16.9") ? 24 : 22,
            "Quilt" => key >= VersionKey("0.24.0") ? 22 : 21,
            _ => int.MaxValue
        };
    }

    /// <summary>加载器要求的最低 Java 主版本。</summary>
    public static int MinRequiredJava(string loader, string gameVersion)
        => loader == "NeoForge" ? 17 : 8;

    /// <summary>返回 (兼容, 中文原因)。</summary>
    public static (bool Compatible, string? Reason) Check(
        string loader, string loaderVersion, string gameVersion, int javaMajor)
    {
        if (string.IsNullOrWhiteSpace(loaderVersion) || loader is "不安装" or "原版")
        {
            return (true, null);
        }

        // This runs before the minimum check, so Forge on 1.12.2 with Java 17 is rejected here
        // with the Java 8 message.
        if (loader == "Forge" && IsLegacyForge(gameVersion) && javaMajor != 8)
        {
            return (false, $"老版 Forge（{gameVersion}）只能用 Java 8，当前是 Java {javaMajor}");
        }

        // MinRequiredJava ignores gameVersion: NeoForge needs Java 17, and every other loader
        // needs 8.
        var minJava = MinRequiredJava(loader, gameVersion);
        if (javaMajor < minJava)
        {
            return (false, $"{loader} 至少需要 Java {minJava}，当前是 Java {javaMajor}");
        }

        var maxJava = MaxSupportedJava(loader, loaderVersion);
        if (javaMajor > maxJava)
        {
            return (false,
                $"{loader} {loaderVersion} 只能用到 Java {maxJava}，"
                + $"当前 Java {javaMajor} 会报 Unsupported class file major version（实测）");
        }

        return (true, null);
    }

    /// <summary>旧 Forge（1.13 之前）只能用 Java 8。</summary>
    public static bool IsLegacyForge(string gameVersion)
        => VersionCompatibility.TryParseVersionKey(gameVersion, out var key) && key < 1.13;

    /// <summary>a.b.c → a*10000+b*100+c（比较 loader 版本号用）。</summary>
    private static int VersionKey(string version)
    {
        // Null becomes empty, only the first three parts count, and missing parts stay 0, so 1.2
        // packs to 10200 and 0.16.9 packs to 1609; the ordering holds while the second and third
        // parts stay below 100.
        var parts = (version ?? string.Empty).Split('.');
        var nums = new int[3];
        for (var i = 0; i < 3 && i < parts.Length; i++)
        {
            // 取前导数字（"0+build"→0）
            if (!int.TryParse(new string(parts[i].TakeWhile(c => c is >= '0' and <= '9').ToArray()), out nums[i]))
            {
                nums[i] = 0;
            }
        }

        return nums[0] * 10000 + nums[1] * 100 + nums[2];
    }
}
