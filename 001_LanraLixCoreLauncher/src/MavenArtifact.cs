using System;
using System.IO;

namespace LanraLix.Core.Launcher;

/// <summary>Parses a Maven-style artifact descriptor and resolves its location inside the libraries folder.</summary>
internal sealed class MavenArtifact
{
    private string _relativePath = string.Empty;

    /// <summary>Gets the group (organisation) part, for example <c>net.minecraft</c>.</summary>
    public string Group { get; private set; } = string.Empty;

    /// <summary>Gets the artifact name, for example <c>client</c> or <c>lwjgl</c>.</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>Gets the artifact version.</summary>
    public string Version { get; private set; } = string.Empty;

    /// <summary>Gets the optional classifier, for example <c>natives-windows</c>.</summary>
    public string? Classifier { get; private set; }

    /// <summary>Gets the file extension, <c>jar</c> unless the descriptor overrides it.</summary>
    public string Extension { get; private set; } = "jar";

    /// <summary>Gets the path of the artifact relative to the libraries folder, using forward slashes.</summary>
    public string RelativePath => _relativePath;

    /// <summary>
    /// Parses an artifact descriptor of the form <c>group:name:version[:classifier][@extension]</c>.
    /// </summary>
    /// <param name="descriptor">The descriptor to parse.</param>
    /// <param name="artifact">The parsed artifact when the descriptor is valid.</param>
    /// <returns><see langword="true"/> when the descriptor is well formed.</returns>
    public static bool TryParse(string descriptor, out MavenArtifact artifact)
    {
        // The out value is a blank artifact on every failed parse, so callers must check the
        // return value before using it.
        artifact = new MavenArtifact();
        string[] segments = descriptor.Split(':');
        // Segments beyond the fourth are ignored, so "g:n:v:c:extra" still parses with classifier
        // "c".
        if (segments.Length < 3)
        {
            return false;
        }

        // The last segment may carry an "@extension" suffix, for example
        // "net.neoforged:neoforge:21.11@zip".
        int lastIndex = segments.Length - 1;
        string extension = "jar";
        int marker = segments[lastIndex].IndexOf('@');
        if (marker >= 0)
        {
            // The extension is taken from after the first '@', so "a:b:1@zip" gives "zip"; an '@'
            // followed by nothing leaves an empty extension and a file name ending in ".".
            extension = segments[lastIndex][(marker + 1)..];
            segments[lastIndex] = segments[lastIndex][..marker];
        }

        // Every part becomes a folder or file name below the libraries folder.
        if (!Array.TrueForAll(segments[0].Split('.'), IsPathSegment)
            || !IsPathSegment(segments[1])
            || !IsPathSegment(segments[2])
            || (segments.Length > 3 && segments[3].IndexOfAny(new[] { '/', '\\' }) >= 0)
            || extension.IndexOfAny(new[] { '/', '\\' }) >= 0)
        {
            return false;
        }

        artifact = new MavenArtifact
        {
            Group = segments[0],
            Name = segments[1],
            Version = segments[2],
            Classifier = segments.Length > 3 ? segments[3] : null,
            Extension = extension
        };
        // The classifier is joined with a hyphen only when present, for example
        // "lwjgl-3.3.1-natives-windows.jar".
        string file = artifact.Name + "-" + artifact.Version
            + (artifact.Classifier is null ? string.Empty : "-" + artifact.Classifier)
            + "." + artifact.Extension;
        // Dots in the group become folders, so "net.neoforged:neoforge:21.11@zip" gives
        // "net/neoforged/neoforge/21.11/neoforge-21.11.zip".
        artifact._relativePath = string.Join("/", artifact.Group.Replace('.', '/'), artifact.Name, artifact.Version, file);
        return true;
    }

    /// <summary>
    /// Rejecting empty, "." and ".." parts and any slash keeps each part to exactly one folder or
    /// file name, so the resolved path cannot climb out of the libraries folder.
    /// </summary>
    private static bool IsPathSegment(string value)
        => value.Length > 0 && value != "." && value != ".." && value.IndexOfAny(new[] { '/', '\\' }) < 0;

    /// <summary>Resolves the absolute path of the artifact inside the game directory.</summary>
    public string LocalPath(string gameRoot)
        => Path.Combine(gameRoot, "libraries", _relativePath.Replace('/', Path.DirectorySeparatorChar));
}
