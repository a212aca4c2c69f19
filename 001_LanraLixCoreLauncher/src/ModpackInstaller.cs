/*
 * Imports a modpack zip into a game directory. ReadAsync detects the format by trying, in order, a
 * Modrinth index, a CurseForge manifest, a MultiMC pack file, and finally a bare
 * versions/<id>/<id>.json. It returns the pack details plus an entry-name prefix. PrepareBaseAsync
 * then finds or installs the game version and loader the pack needs. InstallAsync creates an
 * instance version that inherits from it, extracts the pack's bundled files into the instance
 * directory, and downloads the remote files one by one, collecting per-file failures instead of
 * aborting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 导入整合包（CurseForge、Modrinth、MultiMC、离线整合包）：识别格式、准备基础版本与加载器、
/// 建一个继承它的实例版本，把包内文件与需下载的文件放进实例目录。
/// </summary>
public sealed class ModpackInstaller(GameInstallationService installation, ICurseForgeUrlResolver curseForge)
{
    public async Task<ModpackInstallResult> InstallAsync(
        string archivePath,
        string gameRoot,
        string? instanceName,
        string? javaPath,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken,
        bool allowVersionDownload = false)
    {
        try
        {
            // The archive stays open for the whole import because entries are extracted after the
            // base version is prepared.
            using var archive = ZipFile.OpenRead(archivePath);
            progress?.Report(new InstallProgress("正在读取整合包"));
            var (info, prefix) = await ReadAsync(archive, cancellationToken).ConfigureAwait(false);
            // An unrecognized layout, or a pack without a game version, stops here before anything
            // is written.
            if (info.Format == ModpackFormat.Unknown || string.IsNullOrWhiteSpace(info.MinecraftVersion))
            {
                return Fail("无法识别这个整合包（没有找到 Minecraft 版本）。");
            }

            var offline = info.Format == ModpackFormat.OfflineArchive;
            if (offline)
            {
                // Offline packs carry their own version folders, so these are copied into the game
                // root before PrepareBaseAsync looks for installed versions. Entries with an empty
                // Name are folders and are skipped.
                foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("versions/", StringComparison.Ordinal) && e.Name.Length > 0))
                {
                    // A path that resolves outside the game root aborts the import; the outer
                    // catch turns the InvalidDataException into a failed result.
                    var target = Inside(gameRoot, entry.FullName) ?? throw new InvalidDataException("整合包里有越界的路径：" + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }

            var baseId = await PrepareBaseAsync(info, gameRoot, allowVersionDownload, progress, cancellationToken).ConfigureAwait(false);
            if (baseId.Error != null)
            {
                return Fail(baseId.Error);
            }

            // 离线整合包自带的版本就是实例；其他格式建一个继承基础版本的实例版本。
            var instance = offline ? baseId.Id! : AvailableName(gameRoot, Sanitize(instanceName ?? info.Name));
            var instanceDir = Directory.CreateDirectory(Path.Combine(gameRoot, "versions", instance)).FullName;
            if (!offline)
            {
                // The instance JSON holds only id and inheritsFrom, so everything else comes from
                // the base version.
                await NetCompat.WriteAllTextAsync(Path.Combine(instanceDir, instance + ".json"),
                    new JsonObject { ["id"] = instance, ["inheritsFrom"] = baseId.Id }.ToJsonString(), cancellationToken).ConfigureAwait(false);
            }

            progress?.Report(new InstallProgress($"正在解压整合包文件（{info.ArchiveFiles.Count} 个）"));
            foreach (var file in info.ArchiveFiles)
            {
                var target = Inside(instanceDir, file.RelativePath);
                // DownloadUrl holds the entry name relative to prefix; the prefix is non-empty
                // only for MultiMC packs nested in a folder. Files whose target leaves the
                // instance directory, or whose entry is missing, are skipped silently.
                var entry = archive.GetEntry(prefix + file.DownloadUrl);
                if (target != null && entry != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }

            var failed = new List<string>();
            var skipped = 0;
            var done = 0;
            foreach (var file in info.RemoteFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // done is incremented before reporting, so with 12 files the first shows 1/12 at 8
                // percent and the last 12/12 at 100.
                progress?.Report(new InstallProgress($"下载整合包文件（{++done}/{info.RemoteFiles.Count}）",
                    done * 100 / Math.Max(1, info.RemoteFiles.Count), File: file.RelativePath));
                var target = Inside(instanceDir, file.RelativePath);
                // Files flagged unresolved, or with no usable target, are listed as failed instead
                // of stopping the import.
                if (file.IsUnresolved || target == null)
                {
                    failed.Add(file.RelativePath);
                    continue;
                }

                // When a SHA-1 is known and the file already on disk passes the check against it,
                // the file is counted as skipped and not downloaded again.
                if (file.Sha1 != null && await GameFileDownloader.IsCurrentAsync(target, file.Sha1, 0, cancellationToken).ConfigureAwait(false))
                {
                    skipped++;
                    continue;
                }

                try
                {
                    await GameFileDownloader.FetchAsync(target, file.DownloadUrl, file.Sha1, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidDataException or IOException)
                {
                    failed.Add(file.RelativePath);
                }
            }

            progress?.Report(new InstallProgress("整合包安装完成", 100));
            // The import still counts as a success when some downloads failed; the message names
            // at most the first five of them.
            return new ModpackInstallResult
            {
                Success = true,
                InstanceId = instance,
                SkippedFiles = skipped,
                FailedFiles = failed,
                Message = $"已安装整合包 {info.Name} → {instance}（{info.Summary}）"
                    + (failed.Count == 0 ? string.Empty : $"；{failed.Count} 个文件下载失败：{string.Join("、", failed.Take(5))}"),
            };
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or InvalidOperationException or System.Net.Http.HttpRequestException)
        {
            return Fail("整合包安装失败：" + ex.Message);
        }
    }

    private static ModpackInstallResult Fail(string message) => new() { Success = false, Message = message };

    /// <summary>识别格式并列出文件。ArchiveFiles 的 DownloadUrl 存放包内条目名（相对 prefix）。</summary>
    private async Task<(ModpackInfo Info, string Prefix)> ReadAsync(ZipArchive archive, CancellationToken token)
    {
        // Detection order matters: a zip holding both a Modrinth index and a manifest is treated
        // as Modrinth.
        if (ReadJson(archive, "modrinth.index.json") is { } modrinth)
        {
            var dependencies = modrinth["dependencies"]?.AsObject() ?? new JsonObject();
            // The first dependency key that names a loader wins, in JSON order; the minecraft key
            // maps to null and is passed over. With no loader key, both loader and version are
            // null.
            var (loader, loaderVersion) = dependencies.Select(d => (d.Key, Value: d.Value?.GetValue<string>()))
                .Select(d => (Loader: d.Key switch { "fabric-loader" => "Fabric", "quilt-loader" => "Quilt", "forge" => "Forge", "neoforge" => "NeoForge", _ => null }, d.Value))
                .FirstOrDefault(d => d.Loader != null);
            // Each remote file uses its first download URL, or an empty string when none is
            // listed; the SHA-1 may be null.
            var remote = (modrinth["files"]?.AsArray() ?? new JsonArray()).Select(f => new ModpackFile(
                f!["path"]!.GetValue<string>(),
                f["downloads"]?.AsArray().FirstOrDefault()?.GetValue<string>() ?? string.Empty,
                f["fileSize"]?.GetValue<long>() ?? 0,
                f["hashes"]?["sha1"]?.GetValue<string>())).ToList();
            return (new ModpackInfo
            {
                Format = ModpackFormat.Modrinth,
                Name = modrinth["name"]?.GetValue<string>() ?? "Modrinth 整合包",
                MinecraftVersion = dependencies["minecraft"]?.GetValue<string>(),
                Loader = loader,
                LoaderVersion = loaderVersion,
                RemoteFiles = remote,
                ArchiveFiles = Overrides(archive, "overrides/").Concat(Overrides(archive, "client-overrides/")).ToList(),
            }, string.Empty);
        }

        if (ReadJson(archive, "manifest.json") is { } manifest && manifest["minecraft"] is { } minecraft)
        {
            // Only the first mod loader is used. An id such as "forge-47.2.0" splits at its first
            // dash into Forge and 47.2.0, while an id without a dash gives no loader.
            var primary = minecraft["modLoaders"]?.AsArray().Select(l => l!["id"]!.GetValue<string>()).FirstOrDefault() ?? string.Empty;
            var dash = primary.IndexOf('-');
            var files = (manifest["files"]?.AsArray() ?? new JsonArray())
                .Select(f => (ProjectId: f!["projectID"]!.ToString(), FileId: f["fileID"]!.ToString()))
                .ToList();
            // All project/file pairs are resolved in one call, which is skipped when the manifest
            // lists none; results are looked up by "projectID/fileID".
            var resolved = files.Count == 0 ? new Dictionary<string, ResolvedCurseFile>() : await curseForge.ResolveAsync(files, token).ConfigureAwait(false);
            // A resolved file is named by its resolved name, or else by the last segment of its
            // URL path. An unresolved one gets a placeholder name and an empty URL.
            var remote = files.Select(f => resolved.TryGetValue($"{f.ProjectId}/{f.FileId}", out var r)
                ? new ModpackFile("mods/" + (r.Name ?? Path.GetFileName(new Uri(r.Url).AbsolutePath)), r.Url, 0)
                : new ModpackFile($"mods/{f.ProjectId}-{f.FileId}.jar", string.Empty, 0)).ToList();
            // Trailing slashes are trimmed and exactly one is added, so "overrides" and
            // "overrides//" both match entries under "overrides/".
            var overrides = (manifest["overrides"]?.GetValue<string>() ?? "overrides").TrimEnd('/') + "/";
            return (new ModpackInfo
            {
                Format = ModpackFormat.CurseForge,
                Name = manifest["name"]?.GetValue<string>() ?? "CurseForge 整合包",
                MinecraftVersion = minecraft["version"]?.GetValue<string>(),
                Loader = dash > 0 ? LoaderName(primary[..dash]) : null,
                LoaderVersion = dash > 0 ? primary[(dash + 1)..] : null,
                RemoteFiles = remote,
                ArchiveFiles = Overrides(archive, overrides).ToList(),
            }, string.Empty);
        }

        // mmc-pack.json is accepted at the zip root or one folder down; with "Pack/mmc-pack.json"
        // the prefix becomes "Pack/".
        var pack = archive.Entries.FirstOrDefault(e => e.Name == "mmc-pack.json" && e.FullName.Count(c => c == '/') <= 1);
        if (pack != null)
        {
            var prefix = pack.FullName[..^pack.Name.Length];
            var components = ReadJson(archive, pack.FullName)?["components"]?.AsArray() ?? new JsonArray();
            // Returns the version of the component with the given uid, or null when that component
            // is absent.
            string? Component(string uid) => components.FirstOrDefault(c => c?["uid"]?.GetValue<string>() == uid)?["version"]?.GetValue<string>();
            // Loaders are checked in this fixed order; with none present the tuple defaults to two
            // nulls and no loader is set.
            var loader = new[] { ("net.fabricmc.fabric-loader", "Fabric"), ("org.quiltmc.quilt-loader", "Quilt"), ("net.minecraftforge", "Forge"), ("net.neoforged", "NeoForge") }
                .FirstOrDefault(l => Component(l.Item1) != null);
            var config = archive.GetEntry(prefix + "instance.cfg") is { } cfg ? new StreamReader(cfg.Open()).ReadToEnd() : string.Empty;
            // The name comes from the first trimmed line starting with "name=", with the
            // five-character key cut off.
            var name = config.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("name=", StringComparison.Ordinal))?[5..];
            // Game files are read from under .minecraft/ when any entry uses it, otherwise from
            // under minecraft/.
            var gameFolder = archive.Entries.Any(e => e.FullName.StartsWith(prefix + ".minecraft/", StringComparison.Ordinal)) ? ".minecraft/" : "minecraft/";
            return (new ModpackInfo
            {
                Format = ModpackFormat.MultiMc,
                Name = string.IsNullOrWhiteSpace(name) ? "MultiMC 实例" : name,
                MinecraftVersion = Component("net.minecraft"),
                Loader = loader.Item2,
                LoaderVersion = loader.Item1 == null ? null : Component(loader.Item1),
                ArchiveFiles = Overrides(archive, prefix + gameFolder).Select(f => f with { DownloadUrl = f.DownloadUrl[prefix.Length..] }).ToList(),
            }, prefix);
        }

        // 离线整合包：zip 顶层就是游戏目录，版本 JSON 在 versions/<id>/ 下。
        var versionJson = archive.Entries.FirstOrDefault(e => e.FullName.Count(c => c == '/') == 2
            && e.FullName.StartsWith("versions/", StringComparison.Ordinal) && e.Name == e.FullName.Split('/')[1] + ".json");
        // Only an entry at exactly versions/<id>/<id>.json counts; a zip without one is reported
        // as Unknown.
        var version = versionJson == null ? null : JsonNode.Parse(new StreamReader(versionJson.Open()).ReadToEnd());
        var versionId = version?["id"]?.GetValue<string>();
        return (new ModpackInfo
        {
            Format = version == null ? ModpackFormat.Unknown : ModpackFormat.OfflineArchive,
            Name = versionId ?? "离线整合包",
            MinecraftVersion = version?["inheritsFrom"]?.GetValue<string>() ?? versionId,
            ArchiveFiles = archive.Entries
                .Where(e => e.Name.Length > 0 && !e.FullName.StartsWith("versions/", StringComparison.Ordinal))
                .Select(e => new ModpackFile(e.FullName, e.FullName, e.Length, FromArchive: true)).ToList(),
        }, string.Empty);
    }

    /// <summary>找到或装好基础版本（含加载器），返回实例要继承的版本 id。</summary>
    private async Task<(string? Id, string? Error)> PrepareBaseAsync(ModpackInfo info, string gameRoot, bool allowVersionDownload,
        IProgress<InstallProgress>? progress, CancellationToken token)
    {
        var game = info.MinecraftVersion!;
        var installed = GameInstallationService.ExistingVersionIds(gameRoot);
        // Builds the id the loader install is expected to produce. For example, Fabric 0.15.0 on
        // 1.20.1 gives "fabric-loader-0.15.0-1.20.1", and Forge 47.2.0 gives
        // "1.20.1-forge-47.2.0". Without a loader, the id is the game version itself.
        var wanted = info.Loader switch
        {
            "Fabric" => $"fabric-loader-{info.LoaderVersion}-{game}",
            "Quilt" => $"quilt-loader-{info.LoaderVersion}-{game}",
            "Forge" => $"{game}-forge-{info.LoaderVersion}",
            "NeoForge" => $"neoforge-{info.LoaderVersion}",
            _ => game,
        };
        // For an offline pack, the bundled version id is the one to inherit.
        if (info.Format == ModpackFormat.OfflineArchive)
        {
            wanted = info.Name;
        }

        // Both the game version and the wanted id must already exist to reuse them without any
        // download.
        if (installed.Contains(game) && installed.Contains(wanted))
        {
            return (wanted, null);
        }

        if (!allowVersionDownload)
        {
            // The error names the game version when that is missing, otherwise the loader version.
            var missing = installed.Contains(game) ? wanted : game;
            return (null, $"整合包需要的版本 {missing} 还没有安装，请先安装它再导入整合包。");
        }

        // Offline packs install plain vanilla because their own version files were already
        // extracted.
        var outcome = await installation.InstallWithFallbackAsync(game, info.Format == ModpackFormat.OfflineArchive ? "原版" : info.Loader ?? "原版", info.LoaderVersion, gameRoot,
            installation.UseMirror, progress, token).ConfigureAwait(false);
        if (!outcome.Success)
        {
            return (null, outcome.Message);
        }

        // Offline packs inherit their bundled version; others inherit whatever id the install
        // reports.
        var baseId = info.Format == ModpackFormat.OfflineArchive ? wanted : outcome.VersionId!;
        // Game files for that id are downloaded before the instance is created, and a failure here
        // returns its message as the import error.
        var files = await new GameFileDownloader().DownloadAsync(baseId, gameRoot, installation.UseMirror, 8, progress, token).ConfigureAwait(false);
        return files.Success ? (baseId, null) : (null, files.Message);
    }

    /// <summary>
    /// The relative path is the part after folder, while DownloadUrl keeps the full entry name for
    /// the later lookup; folder entries are skipped.
    /// </summary>
    private static IEnumerable<ModpackFile> Overrides(ZipArchive archive, string folder)
        => archive.Entries
            .Where(e => e.FullName.StartsWith(folder, StringComparison.Ordinal) && e.Name.Length > 0)
            .Select(e => new ModpackFile(e.FullName[folder.Length..], e.FullName, e.Length, FromArchive: true));

    /// <summary>
    /// Returns null when the entry is absent; malformed JSON throws JsonException, which
    /// InstallAsync turns into a failed result.
    /// </summary>
    private static JsonNode? ReadJson(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name);
        if (entry == null)
        {
            return null;
        }

        using var reader = new StreamReader(entry.Open());
        return JsonNode.Parse(reader.ReadToEnd());
    }

    private static string? LoaderName(string id) => id.ToLowerInvariant() switch
    {
        "forge" => "Forge",
        "neoforge" => "NeoForge",
        "fabric" => "Fabric",
        "quilt" => "Quilt",
        _ => null,
    };

    private static string Sanitize(string name)
    {
        // Replaces invalid file name characters plus \, / and : with '_'; a name that ends up
        // empty becomes "modpack".
        var clean = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '\\' or '/' or ':' ? '_' : c)).Trim();
        return clean.Length == 0 ? "modpack" : clean;
    }

    private static string AvailableName(string gameRoot, string wanted)
    {
        var name = wanted;
        // Tries "Pack", then "Pack (2)", "Pack (3)" and so on, until no version folder with that
        // name exists.
        for (var index = 2; Directory.Exists(Path.Combine(gameRoot, "versions", name)); index++)
        {
            name = $"{wanted} ({index})";
        }

        return name;
    }

    /// <summary>包内相对路径落在实例目录内时返回完整路径，越界（如 ../）时返回 null。</summary>
    private static string? Inside(string folder, string relativePath)
    {
        // The trailing separator keeps a sibling folder such as "foo2" from passing the prefix
        // test for "foo".
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        // Backslashes are normalized first; "../x" or an absolute path resolves outside the root
        // and gives null.
        var full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('\\', '/')));
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }
}
