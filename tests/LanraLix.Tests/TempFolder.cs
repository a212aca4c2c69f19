/*
 * Makes a uniquely named folder under the system temp path when the instance is created, lets
 * tests write text or byte files into it at relative paths, and deletes the whole tree on
 * disposal.
 */
namespace LanraLix.Tests;

/// <summary>A fresh folder under the system temp path, deleted when the test ends.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanralix-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Write(string relativePath, string text)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        // Creates missing parent folders first, so nested relative paths such as "a/b/c.txt" can
        // be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    public string Write(string relativePath, byte[] bytes)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        return full;
    }

    public void Dispose()
    {
        // I/O and access errors during cleanup are ignored rather than failing the test.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
