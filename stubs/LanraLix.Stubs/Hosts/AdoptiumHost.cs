// api.adoptium.net stand-in: the assets answer for a feature version, pointing at a zip that is
// packed here from stubs/jdk (its release file names that feature version), with the zip's real
// SHA-256 and size. A feature version listed in Tampered is served with one byte appended after
// the checksum was taken, as a download corrupted in transit would be.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;

namespace LanraLix.Stubs;

public static class AdoptiumHost
{
    private const string Host = "api.adoptium.net";
    private static readonly ConcurrentDictionary<int, byte[]> Packages = new();

    /// <summary>The stand-in JDK, copied beside this program.</summary>
    public static string JdkFolder => Path.Combine(AppContext.BaseDirectory, "jdk");

    public static ConcurrentDictionary<int, bool> Tampered { get; } = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/v3/assets/latest/{feature:int}/hotspot", (int feature) =>
        {
            var zip = Package(feature);
            return Results.Json(new[]
            {
                new
                {
                    release_name = $"jdk-{feature}.0.9+9",
                    binary = new
                    {
                        os = "windows",
                        architecture = "x64",
                        package = new
                        {
                            name = $"OpenJDK{feature}U-jdk_x64_windows_hotspot.zip",
                            link = $"https://{Host}/v3/binary/latest/{feature}/ga/windows/x64/jdk/hotspot/normal/eclipse",
                            checksum = Convert.ToHexStringLower(SHA256.HashData(zip)),
                            size = zip.LongLength,
                        },
                    },
                },
            });
        }).RequireHost(Host);

        app.MapGet("/v3/binary/latest/{feature:int}/ga/windows/x64/jdk/hotspot/normal/eclipse", (int feature) =>
        {
            var zip = Package(feature);
            return Results.Bytes(Tampered.ContainsKey(feature) ? [.. zip, 0] : zip, "application/zip");
        }).RequireHost(Host);
    }

    private static byte[] Package(int feature) => Packages.GetOrAdd(feature, f =>
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            var top = $"jdk-{f}.0.9+9/";
            foreach (var file in Directory.EnumerateFiles(JdkFolder, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(JdkFolder, file).Replace('\\', '/');
                var entry = zip.CreateEntry(top + relative);
                entry.ExternalAttributes = (relative.StartsWith("bin/", StringComparison.Ordinal) ? 0b111_101_101 : 0b110_100_100) << 16;
                using var target = entry.Open();
                var bytes = File.ReadAllBytes(file);
                if (relative == "release")
                {
                    bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes).Replace("\"17.0.9\"", $"\"{f}.0.9\""));
                }

                target.Write(bytes);
            }
        }

        return buffer.ToArray();
    });
}
