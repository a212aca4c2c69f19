// Stand-ins for the game's download servers: version meta (piston-meta.mojang.com), data
// (piston-data.mojang.com), libraries (libraries.minecraft.net), resources
// (resources.download.minecraft.net), Fabric and Quilt meta and maven, Forge and NeoForge maven,
// and a mirror with the same layout (bmclapi2.bangbang93.com). They serve a few small game
// versions built here: every file has its real SHA-1 and size. Loader installers are jars that
// carry a version.json, which the JDK stand-in unpacks when it runs them.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LanraLix.Stubs;

/// <summary>
/// Stands in for the game and loader download hosts and the mirror, but only for the three listed
/// releases, snapshot 23w31a and the listed Fabric, Quilt, Forge and NeoForge versions; any other
/// URL on these hosts gets 404, where the real hosts serve far more. Jars are tiny zips with one
/// text entry, not game code, but each has its real SHA-1 and size. A URL in Down answers 503 on
/// its official host while the mirror still serves it.
/// </summary>
public static class GameDownloadHosts
{
    public static readonly string[] Releases = ["1.20.1", "1.20.4", "1.12.2"];
    public static readonly string[] FabricLoaders = ["0.16.9", "0.15.11"];
    public static readonly string[] QuiltLoaders = ["0.26.4"];
    public static readonly string[] ForgeVersions = ["1.12.2-14.23.5.2860", "1.20.1-47.1.0", "1.20.1-47.2.0"];
    public static readonly string[] NeoForgeVersions = ["20.4.190", "20.4.237", "21.1.77"];

    private const string Mirror = "bmclapi2.bangbang93.com";

    private static readonly string[] OfficialHosts =
    [
        "piston-meta.mojang.com", "piston-data.mojang.com", "libraries.minecraft.net", "resources.download.minecraft.net",
        "meta.fabricmc.net", "maven.fabricmc.net", "meta.quiltmc.org", "maven.quiltmc.org", "maven.minecraftforge.net", "maven.neoforged.net",
    ];

    /// <summary>Mirror path prefix → the official URL prefixes it may stand for.</summary>
    private static readonly (string Prefix, string[] Official)[] MirrorPaths =
    [
        ("/maven/", ["https://libraries.minecraft.net/", "https://maven.minecraftforge.net/", "https://maven.neoforged.net/releases/", "https://maven.fabricmc.net/", "https://maven.quiltmc.org/repository/release/"]),
        ("/assets/", ["https://resources.download.minecraft.net/"]),
        ("/fabric-meta/", ["https://meta.fabricmc.net/"]),
        ("/quilt-meta/", ["https://meta.quiltmc.org/"]),
        ("/", ["https://piston-meta.mojang.com/", "https://piston-data.mojang.com/"]),
    ];

    private static readonly Lazy<Dictionary<string, byte[]>> Content = new(Build);

    /// <summary>Official URLs that answer 503, as a source that is down would.</summary>
    public static ConcurrentDictionary<string, bool> Down { get; } = new();

    /// <summary>Every request the stand-ins answered, as host + path, for tests to see which source was used.</summary>
    public static ConcurrentQueue<string> Requests { get; } = new();

    public static string VersionJsonUrl(string id) => $"https://piston-meta.mojang.com/v1/packages/{Sha1(VersionJson(id))}/{id}.json";

    public static void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            var host = context.Request.Host.Host;
            var path = context.Request.Path.Value ?? "/";
            if (!OfficialHosts.Contains(host) && host != Mirror)
            {
                await next();
                return;
            }

            Requests.Enqueue(host + path);
            var candidates = host == Mirror
                ? MirrorPaths.Where(m => path.StartsWith(m.Prefix, StringComparison.Ordinal)).SelectMany(m => m.Official.Select(o => o + path[m.Prefix.Length..]))
                : [$"https://{host}{path}"];
            foreach (var url in candidates)
            {
                if (Content.Value.TryGetValue(url, out var bytes))
                {
                    context.Response.StatusCode = host != Mirror && Down.ContainsKey(url) ? 503 : 200;
                    if (context.Response.StatusCode == 200)
                    {
                        await context.Response.Body.WriteAsync(bytes);
                    }

                    return;
                }
            }

            context.Response.StatusCode = 404;
        });
    }

    private static Dictionary<string, byte[]> Build()
    {
        var content = new Dictionary<string, byte[]>();
        var manifest = new JsonArray();
        foreach (var id in Releases.Append("23w31a"))
        {
            var json = VersionJson(id);
            content[VersionJsonUrl(id)] = json;
            // Manifest entries carry only id, type, url and sha1; the real version_manifest_v2
            // entries also give time, releaseTime and complianceLevel.
            manifest.Add(new JsonObject { ["id"] = id, ["type"] = id.Contains('w') ? "snapshot" : "release", ["url"] = VersionJsonUrl(id), ["sha1"] = Sha1(json) });
            var (client, index, assets) = (ClientJar(id), AssetIndex(id), Assets(id));
            content[$"https://piston-data.mojang.com/v1/objects/{Sha1(client)}/client.jar"] = client;
            content[$"https://piston-meta.mojang.com/v1/packages/{Sha1(index)}/{AssetIndexId(id)}.json"] = index;
            foreach (var asset in assets)
            {
                var hash = Sha1(asset);
                content[$"https://resources.download.minecraft.net/{hash[..2]}/{hash}"] = asset;
            }

            foreach (var (path, bytes) in VanillaLibraries(id))
            {
                content["https://libraries.minecraft.net/" + path] = bytes;
            }
        }

        content["https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"] = Utf8(new JsonObject
        {
            ["latest"] = new JsonObject { ["release"] = Releases[0], ["snapshot"] = "23w31a" },
            ["versions"] = manifest,
        });

        foreach (var game in Releases)
        {
            // Every Fabric loader here is marked stable, and each entry holds only loader.version
            // and stable, while the real Fabric list also gives the loader's maven and build, the
            // intermediary and launcherMeta; the Quilt list holds only the version.
            content[$"https://meta.fabricmc.net/v2/versions/loader/{game}"] = Utf8(new JsonArray(FabricLoaders.Select(l => (JsonNode)new JsonObject { ["loader"] = new JsonObject { ["version"] = l, ["stable"] = true } }).ToArray()));
            content[$"https://meta.quiltmc.org/v3/versions/loader/{game}"] = Utf8(new JsonArray(QuiltLoaders.Select(l => (JsonNode)new JsonObject { ["loader"] = new JsonObject { ["version"] = l } }).ToArray()));
            foreach (var loader in FabricLoaders)
            {
                content[$"https://meta.fabricmc.net/v2/versions/loader/{game}/{loader}/profile/json"] = LoaderProfile(content, $"fabric-loader-{loader}-{game}", game, "net.fabricmc.loader.impl.launch.knot.KnotClient",
                    "https://maven.fabricmc.net/", $"net.fabricmc:fabric-loader:{loader}", $"net.fabricmc:intermediary:{game}");
            }

            foreach (var loader in QuiltLoaders)
            {
                content[$"https://meta.quiltmc.org/v3/versions/loader/{game}/{loader}/profile/json"] = LoaderProfile(content, $"quilt-loader-{loader}-{game}", game, "org.quiltmc.loader.impl.launch.knot.KnotClient",
                    "https://maven.quiltmc.org/repository/release/", $"org.quiltmc:quilt-loader:{loader}");
            }
        }

        // Real maven-metadata.xml also carries latest, release and lastUpdated; this one lists
        // only the versions, in the order of the array.
        content["https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml"] = MavenMetadata("net.minecraftforge", "forge", ForgeVersions);
        foreach (var version in ForgeVersions)
        {
            var game = version.Split('-')[0];
            var library = MavenLibrary(content, "https://maven.minecraftforge.net/", $"net.minecraftforge:fmlloader:{version}");
            content[$"https://maven.minecraftforge.net/net/minecraftforge/forge/{version}/forge-{version}-installer.jar"] =
                ModrinthHost.InstallerJar($"{game}-forge-{version.Split('-')[1]}", game, "cpw.mods.bootstraplauncher.BootstrapLauncher", library);
        }

        content["https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml"] = MavenMetadata("net.neoforged", "neoforge", NeoForgeVersions);
        foreach (var version in NeoForgeVersions)
        {
            var game = "1." + version.Split('.')[0] + (version.Split('.')[1] == "0" ? "" : "." + version.Split('.')[1]);
            var library = MavenLibrary(content, "https://maven.neoforged.net/releases/", $"net.neoforged.fancymodloader:loader:{version}");
            content[$"https://maven.neoforged.net/releases/net/neoforged/neoforge/{version}/neoforge-{version}-installer.jar"] =
                ModrinthHost.InstallerJar($"neoforge-{version}", game, "cpw.mods.bootstraplauncher.BootstrapLauncher", library);
        }

        return content;
    }

    public static string AssetIndexId(string id) => id == "1.12.2" ? "1.12" : id.StartsWith("1.20", StringComparison.Ordinal) ? "5" : "8";

    public static byte[] VersionJson(string id)
    {
        var client = ClientJar(id);
        var index = AssetIndex(id);
        var libraries = new JsonArray();
        foreach (var (path, bytes) in VanillaLibraries(id))
        {
            var parts = path.Split('/');
            libraries.Add(new JsonObject
            {
                ["name"] = $"{string.Join('.', parts[..^3])}:{parts[^3]}:{parts[^2]}",
                ["downloads"] = new JsonObject { ["artifact"] = new JsonObject { ["path"] = path, ["sha1"] = Sha1(bytes), ["size"] = bytes.Length, ["url"] = "https://libraries.minecraft.net/" + path } },
            });
        }

        // Every version, 1.12.2 included, gets the newer arguments object with no rules or
        // features, where the real 1.12.2 JSON uses a single minecraftArguments string; libraries
        // have no rules or natives, and the time, releaseTime and logging fields are left out.
        return Utf8(new JsonObject
        {
            ["id"] = id,
            ["type"] = id.Contains('w') ? "snapshot" : "release",
            ["mainClass"] = "net.minecraft.client.main.Main",
            ["assets"] = AssetIndexId(id),
            ["assetIndex"] = new JsonObject { ["id"] = AssetIndexId(id), ["sha1"] = Sha1(index), ["size"] = index.Length, ["url"] = $"https://piston-meta.mojang.com/v1/packages/{Sha1(index)}/{AssetIndexId(id)}.json" },
            ["downloads"] = new JsonObject { ["client"] = new JsonObject { ["sha1"] = Sha1(client), ["size"] = client.Length, ["url"] = $"https://piston-data.mojang.com/v1/objects/{Sha1(client)}/client.jar" } },
            ["javaVersion"] = new JsonObject { ["majorVersion"] = id == "1.12.2" ? 8 : 17 },
            ["libraries"] = libraries,
            ["arguments"] = new JsonObject
            {
                ["game"] = new JsonArray("--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                    "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                    "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--versionType", "${version_type}"),
                ["jvm"] = new JsonArray("-Djava.library.path=${natives_directory}", "-cp", "${classpath}"),
            },
        });
    }

    private static IEnumerable<(string Path, byte[] Bytes)> VanillaLibraries(string id)
    {
        yield return ("com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar", Jar("com/mojang/brigadier/CommandDispatcher.class", "brigadier"));
        yield return ($"com/mojang/logging/{id}/logging-{id}.jar", Jar("com/mojang/logging/LogUtils.class", "logging " + id));
    }

    private static byte[] ClientJar(string id) => Jar("net/minecraft/client/main/Main.class", "client " + id);

    private static byte[] AssetIndex(string id)
    {
        var objects = new JsonObject();
        // The real index lists thousands of objects; this one lists two, a lang file and
        // sounds.json, whose contents are tiny JSON texts naming the version or its index id.
        var names = new[] { "minecraft/lang/zh_cn.json", "minecraft/sounds.json" };
        var assets = Assets(id);
        for (var i = 0; i < assets.Length; i++)
        {
            objects[names[i]] = new JsonObject { ["hash"] = Sha1(assets[i]), ["size"] = assets[i].Length };
        }

        return Utf8(new JsonObject { ["objects"] = objects });
    }

    private static byte[][] Assets(string id) => [Encoding.UTF8.GetBytes($"{{\"lang\":\"{id}\"}}"), Encoding.UTF8.GetBytes($"{{\"sounds\":\"{AssetIndexId(id)}\"}}")];

    private static byte[] LoaderProfile(Dictionary<string, byte[]> content, string id, string game, string mainClass, string repository, params string[] names)
        => Utf8(new JsonObject
        {
            ["id"] = id,
            ["inheritsFrom"] = game,
            ["type"] = "release",
            ["mainClass"] = mainClass,
            ["arguments"] = new JsonObject { ["game"] = new JsonArray(), ["jvm"] = new JsonArray() },
            ["libraries"] = new JsonArray(names.Select(name =>
            {
                var bytes = Jar("META-INF/MANIFEST.MF", name);
                content[repository + MavenPath(name)] = bytes;
                return (JsonNode)new JsonObject { ["name"] = name, ["url"] = repository, ["sha1"] = Sha1(bytes) };
            }).ToArray()),
        });

    private static JsonObject MavenLibrary(Dictionary<string, byte[]> content, string repository, string name)
    {
        var bytes = Jar("META-INF/MANIFEST.MF", name);
        content[repository + MavenPath(name)] = bytes;
        return new JsonObject
        {
            ["name"] = name,
            ["downloads"] = new JsonObject { ["artifact"] = new JsonObject { ["path"] = MavenPath(name), ["sha1"] = Sha1(bytes), ["size"] = bytes.Length, ["url"] = repository + MavenPath(name) } },
        };
    }

    private static string MavenPath(string name)
    {
        var parts = name.Split(':');
        return $"{parts[0].Replace('.', '/')}/{parts[1]}/{parts[2]}/{parts[1]}-{parts[2]}.jar";
    }

    private static byte[] MavenMetadata(string group, string artifact, string[] versions)
        => Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><metadata><groupId>{group}</groupId><artifactId>{artifact}</artifactId><versioning><versions>"
            + string.Concat(versions.Select(v => $"<version>{v}</version>")) + "</versions></versioning></metadata>");

    private static byte[] Jar(string entryName, string text)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            var entry = zip.CreateEntry(entryName);
            entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var writer = new StreamWriter(entry.Open(), Encoding.UTF8);
            writer.Write(text);
        }

        return buffer.ToArray();
    }

    private static byte[] Utf8(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());

    public static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));
}
