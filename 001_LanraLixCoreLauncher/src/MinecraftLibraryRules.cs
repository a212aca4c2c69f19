/*
 * Filters and resolves the entries of a version JSON's libraries array for the running machine.
 * IsAllowedForThisSystem checks a library's rules through RuleMatches, comparing each rule against
 * an OS name fixed once at type load and against the process bitness. ResolveArtifact,
 * ResolveFiles and ResolveNatives then read the downloads block. They take the main artifact, a
 * natives classifier, or both, with the classifier key coming either from the library's natives
 * template or from a fixed per-OS list. Missing fields yield null, an empty sequence or a size of
 * 0.
 */
using LanraLix.Core.Compat;
using System.Collections.Generic;
using System.Text.Json;

namespace LanraLix.Core.Launcher;

/// <summary>
/// Applies the Mojang library metadata used by the official launcher JSON.
/// Only artifacts required for the current operating system and process architecture are selected.
/// </summary>
public static class MinecraftLibraryRules
{
    /// <summary>
    /// Evaluated once when the class is first used; any OS that is neither Windows nor macOS counts
    /// as linux, and rule os.name values are compared with it case-insensitively.
    /// </summary>
    private static readonly string CurrentOsName = NetCompat.IsWindows()
        ? "windows"
        : NetCompat.IsMacOS() ? "osx" : "linux";

    public static bool IsAllowedForThisSystem(JsonElement library)
    {
        // A library with no rules array, or with an empty one, is always allowed.
        if (!library.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array || rules.GetArrayLength() == 0)
            return true;

        // When rules are present, the library is denied unless some rule matches; for example, a
        // single rule for osx leaves this false on Windows.
        bool allowed = false;
        foreach (var rule in rules.EnumerateArray())
        {
            if (!RuleMatches(rule))
                continue;
            // Each matching rule overwrites the result, so the last matching rule decides, and a
            // matching rule with no action or any action other than allow denies. For example,
            // [allow, disallow with os osx] ends false on macOS and true on Windows.
            allowed = rule.TryGetProperty("action", out var action)
                      && string.Equals(action.GetString(), "allow", System.StringComparison.OrdinalIgnoreCase);
        }

        return allowed;
    }

    public static (string Path, string? Sha1, long Size)? ResolveArtifact(JsonElement library)
    {
        if (!library.TryGetProperty("downloads", out var downloads))
            return null;

        if (downloads.TryGetProperty("artifact", out var artifact)
            && artifact.ValueKind == JsonValueKind.Object
            && artifact.TryGetProperty("path", out var pathNode))
        {
            var path = pathNode.GetString();
            if (!string.IsNullOrEmpty(path))
            {
                // Size falls back to 0 when it is absent or not a 64-bit integer, and sha1 is null
                // when absent.
                var size = artifact.TryGetProperty("size", out var sizeNode) && sizeNode.TryGetInt64(out var parsed) ? parsed : 0;
                return (path, artifact.TryGetProperty("sha1", out var sha) ? sha.GetString() : null, size);
            }
        }

        // Without a main artifact that has a non-empty path, fall back to the first natives
        // classifier from the fixed per-OS key list that has a non-empty path.
        if (!downloads.TryGetProperty("classifiers", out var classifiers) || classifiers.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var key in ClassifierKeys())
        {
            if (!classifiers.TryGetProperty(key, out var node) || !node.TryGetProperty("path", out var classifierPathNode)) continue;
            var classifierPath = classifierPathNode.GetString();
            if (string.IsNullOrEmpty(classifierPath)) continue;
            var classifierSize = node.TryGetProperty("size", out var classifierSizeNode) && classifierSizeNode.TryGetInt64(out var parsedClassifierSize) ? parsedClassifierSize : 0;
            return (classifierPath, node.TryGetProperty("sha1", out var classifierSha) ? classifierSha.GetString() : null, classifierSize);
        }

        return null;
    }

    /// <summary>
    /// Unlike ResolveArtifact, yields the main artifact and then every natives classifier that
    /// exists, each with its url. A library with a natives template adds at most one classifier;
    /// otherwise up to two are added on Windows and macOS and one on linux.
    /// </summary>
    public static IEnumerable<(string Path, string? Url, string? Sha1, long Size)> ResolveFiles(JsonElement library)
    {
        if (!library.TryGetProperty("downloads", out var downloads))
            yield break;
        if (downloads.ValueKind != JsonValueKind.Object)
            yield break;

        if (downloads.TryGetProperty("artifact", out var artifact)
            && artifact.ValueKind == JsonValueKind.Object
            && artifact.TryGetProperty("path", out var path)
            && path.GetString() is { Length: > 0 } artifactPath)
        {
            var size = artifact.TryGetProperty("size", out var artifactSize)
                       && artifactSize.TryGetInt64(out var parsedSize) ? parsedSize : 0;
            yield return (artifactPath,
                artifact.TryGetProperty("url", out var url) ? url.GetString() : null,
                artifact.TryGetProperty("sha1", out var sha1) ? sha1.GetString() : null,
                size);
        }

        if (!downloads.TryGetProperty("classifiers", out var classifiers)
            || classifiers.ValueKind != JsonValueKind.Object)
            yield break;

        foreach (var key in NativesClassifierKeys(library))
        {
            if (!classifiers.TryGetProperty(key, out var node)
                || node.ValueKind != JsonValueKind.Object
                || !node.TryGetProperty("path", out var nodePath)
                || nodePath.GetString() is not { Length: > 0 } classifierPath)
                continue;
            var size = node.TryGetProperty("size", out var classifierSize)
                       && classifierSize.TryGetInt64(out var parsedSize) ? parsedSize : 0;
            yield return (classifierPath,
                node.TryGetProperty("url", out var url) ? url.GetString() : null,
                node.TryGetProperty("sha1", out var sha1) ? sha1.GetString() : null,
                size);
        }
    }

    /// <summary>
    /// Natives classifier, used to extract JNI libraries out of the jar.
    /// The "natives" block (natives.windows = "natives-windows-${arch}") is the most accurate;
    /// if it is missing, match keys in classifiers.
    /// </summary>
    public static (string Path, string? Sha1, long Size)? ResolveNatives(JsonElement library)
    {
        if (!library.TryGetProperty("downloads", out var downloads)
            || downloads.ValueKind != JsonValueKind.Object
            || !downloads.TryGetProperty("classifiers", out var classifiers)
            || classifiers.ValueKind != JsonValueKind.Object)
            return null;

        // Returns only the first classifier with a non-empty path, in NativesClassifierKeys order;
        // the main artifact is not considered.
        foreach (var key in NativesClassifierKeys(library))
        {
            if (!classifiers.TryGetProperty(key, out var node) || node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("path", out var pathNode)) continue;
            var p = pathNode.GetString();
            if (string.IsNullOrEmpty(p)) continue;
            var s = node.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var parsed) ? parsed : 0;
            return (p, node.TryGetProperty("sha1", out var sha) ? sha.GetString() : null, s);
        }

        return null;
    }

    /// <summary>
    /// Yields the classifier keys to look up. With a natives object, this is at most one key built
    /// from the template for this OS; without one, it is the fixed list from ClassifierKeys.
    /// </summary>
    private static IEnumerable<string> NativesClassifierKeys(JsonElement library)
    {
        if (library.TryGetProperty("natives", out var natives) && natives.ValueKind == JsonValueKind.Object)
        {
            // On macOS the template under macos is tried before the one under osx.
            foreach (var osKey in NetCompat.IsWindows() ? new[] { "windows" } : NetCompat.IsMacOS() ? new[] { "macos", "osx" } : new[] { "linux" })
            {
                if (!natives.TryGetProperty(osKey, out var tpl) || tpl.ValueKind != JsonValueKind.String) continue;
                var t = tpl.GetString();
                if (string.IsNullOrEmpty(t)) continue;
                // "${arch}" takes the system's bitness, as the launcher does when it unpacks the
                // natives.
                yield return t.Replace("${arch}", System.Environment.Is64BitOperatingSystem ? "64" : "32");
                // Stops after the first non-empty template, so osx is not read once macos is
                // found; for example, "natives-windows-${arch}" becomes "natives-windows-64" on a
                // 64-bit system.
                break;
            }
        }
        else
        {
            foreach (var key in ClassifierKeys())
                yield return key;
        }
    }

    /// <summary>
    /// Fixed fallback keys with the general key first; on Windows the bitness-specific key follows
    /// Is64BitProcess, while the template path uses the operating system's bitness.
    /// </summary>
    private static IEnumerable<string> ClassifierKeys()
    {
        if (NetCompat.IsWindows())
        {
            yield return "natives-windows";
            yield return System.Environment.Is64BitProcess ? "natives-windows-64" : "natives-windows-32";
        }
        else if (NetCompat.IsMacOS())
        {
            yield return "natives-macos";
            yield return "natives-osx";
        }
        else
        {
            yield return "natives-linux";
        }
    }

    /// <summary>
    /// A rule matches only when every condition it sets holds, so a rule with neither os nor
    /// features matches everywhere.
    /// </summary>
    private static bool RuleMatches(JsonElement rule)
    {
        if (rule.TryGetProperty("os", out var os))
        {
            if (os.TryGetProperty("name", out var name))
            {
                var n = name.GetString();
                // A missing or empty name places no OS constraint.
                if (!string.IsNullOrEmpty(n) && !string.Equals(n, CurrentOsName, System.StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            if (os.TryGetProperty("arch", out var arch))
            {
                var a = arch.GetString();
                // Only an x86 constraint is checked, and it fails in a 64-bit process; any other
                // arch value is ignored.
                if (string.Equals(a, "x86", System.StringComparison.OrdinalIgnoreCase) && System.Environment.Is64BitProcess)
                    return false;
            }
        }

        if (rule.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Object)
        {
            // Any feature whose value is true makes the rule fail to match, so such rules never
            // apply here; features set to false or other values are ignored.
            foreach (var feature in features.EnumerateObject())
                if (feature.Value.ValueKind == JsonValueKind.True) return false;
        }

        return true;
    }
}
