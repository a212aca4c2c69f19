/*
 * Builds a minimal game directory in a temp folder for the launcher tests. WithVanilla writes the
 * 1.20.1 version JSON and asset index 5, and by default also the client jar, one library and one
 * asset object whose SHA-1s the JSON records, so every integrity check passes until a test changes
 * a file. WithChild adds a profile that inherits 1.20.1, so WithVanilla must be called first or
 * the parent is absent. Writes and Dispose pass straight to the owned TempFolder.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LanraLix.Tests;

/// <summary>Writes a small installed game under a temp folder: a vanilla version with its jar,
/// a library and an asset, with real SHA-1s.</summary>
public sealed class GameFolder : IDisposable
{
    public const string Vanilla = "1.20.1";
    public const string LibraryPath = "com/example/lib/1.0/lib-1.0.jar";
    /// <summary>
    /// These contents are fixed and their SHA-1s go into the JSON, so changing any byte on disk
    /// turns into a hash mismatch.
    /// </summary>
    public static readonly byte[] ClientJar = "client jar"u8.ToArray();
    public static readonly byte[] LibraryJar = "library jar"u8.ToArray();
    public static readonly byte[] Asset = "asset bytes"u8.ToArray();

    private readonly TempFolder _dir = new();

    public string Root => _dir.Path;

    /// <summary>
    /// Lowercase hex is the form used in the sha1 fields and in asset object paths.
    /// </summary>
    public static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));

    /// <summary>
    /// With files set to false only the JSON and the index are written, which leaves every download
    /// missing.
    /// </summary>
    public GameFolder WithVanilla(bool files = true)
    {
        var assetHash = Sha1(Asset);
        // The JSON holds the fields the launcher reads: the main class, asset index 5, Java 17,
        // the client download, one library artifact, and game and JVM arguments with placeholders.
        var json = new JsonObject
        {
            ["id"] = Vanilla,
            ["type"] = "release",
            ["mainClass"] = "net.minecraft.client.main.Main",
            ["assets"] = "5",
            ["assetIndex"] = new JsonObject { ["id"] = "5" },
            ["javaVersion"] = new JsonObject { ["majorVersion"] = 17 },
            ["downloads"] = new JsonObject { ["client"] = new JsonObject { ["sha1"] = Sha1(ClientJar), ["size"] = ClientJar.Length, ["url"] = "https://piston-data.mojang.com/client.jar" } },
            ["libraries"] = new JsonArray(new JsonObject
            {
                ["name"] = "com.example:lib:1.0",
                ["downloads"] = new JsonObject { ["artifact"] = new JsonObject { ["path"] = LibraryPath, ["sha1"] = Sha1(LibraryJar), ["size"] = LibraryJar.Length } },
            }),
            ["arguments"] = new JsonObject
            {
                ["game"] = new JsonArray("--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                    "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                    "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--versionType", "${version_type}",
                    new JsonObject { ["rules"] = new JsonArray(), ["value"] = "--demo" }, "--quickPlayPath", "${quickPlayPath}"),
                ["jvm"] = new JsonArray("-Djava.library.path=${natives_directory}", "-cp", "${classpath}"),
            },
        };
        _dir.Write($"versions/{Vanilla}/{Vanilla}.json", json.ToJsonString());
        // Index 5 lists a single object, minecraft/lang.json, by its hash and size.
        _dir.Write($"assets/indexes/5.json", new JsonObject { ["objects"] = new JsonObject { ["minecraft/lang.json"] = new JsonObject { ["hash"] = assetHash, ["size"] = Asset.Length } } }.ToJsonString());
        if (files)
        {
            _dir.Write($"versions/{Vanilla}/{Vanilla}.jar", ClientJar);
            _dir.Write("libraries/" + LibraryPath, LibraryJar);
            // Objects live under the first two hex characters of their hash, so a hash starting ab
            // is stored at assets/objects/ab/<hash>.
            _dir.Write($"assets/objects/{assetHash[..2]}/{assetHash}", Asset);
        }

        return this;
    }

    /// <summary>A loader profile that inherits the vanilla version, as Fabric writes it.</summary>
    public GameFolder WithChild(string id, string mainClass = "net.fabricmc.loader.impl.launch.knot.KnotClient")
    {
        // The child holds only its id, the parent link, a main class, one loader library without
        // downloads and an extra JVM argument; everything else must come from the parent.
        _dir.Write($"versions/{id}/{id}.json", new JsonObject
        {
            ["id"] = id,
            ["inheritsFrom"] = Vanilla,
            ["mainClass"] = mainClass,
            ["libraries"] = new JsonArray(new JsonObject { ["name"] = "net.fabricmc:fabric-loader:0.16.9" }),
            ["arguments"] = new JsonObject { ["game"] = new JsonArray(), ["jvm"] = new JsonArray("-DFabricMcEmu=net.minecraft.client.main.Main") },
        }.ToJsonString());
        return this;
    }

    public string Write(string relativePath, string text) => _dir.Write(relativePath, text);

    public string Write(string relativePath, byte[] bytes) => _dir.Write(relativePath, bytes);

    public void Dispose() => _dir.Dispose();
}
