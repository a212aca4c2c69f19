/*
 * Installs game versions and lists what is available remotely or already on disk.
 * InstallWithFallbackAsync runs InstallAsync once per download source, the chosen one first, under
 * a linked token source that is also handed to DownloadStallGuard. InstallAsync puts the base
 * version in place through the manifest and GameFileDownloader, then adds a loader either by
 * saving a profile JSON or by running the loader's installer jar with Java. Version lists come
 * from the manifest, the loader meta endpoints or maven-metadata.xml and are read with the
 * _useMirror flag; installs take the mirror choice as a parameter instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 游戏版本的安装：远程/本地版本列表、原版与 Fabric/Quilt/Forge/NeoForge 安装、版本重命名。
/// 下载源可选官方或镜像；一次安装先试选中的源，失败（含看门狗判定卡死）再换另一个。
/// </summary>
public sealed class GameInstallationService
{
    private const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    private const string FabricMeta = "https://meta.fabricmc.net/v2/versions/loader/";
    private const string QuiltMeta = "https://meta.quiltmc.org/v3/versions/loader/";
    private const string ForgeMaven = "https://maven.minecraftforge.net/net/minecraftforge/forge/";
    private const string NeoForgeMaven = "https://maven.neoforged.net/releases/net/neoforged/neoforge/";

    /// <summary>
    /// Affects only GetRemoteVersionsAsync, the loader and Maven list queries, and UseMirror;
    /// installs get their own flag.
    /// </summary>
    private bool _useMirror;

    public void SetDownloadSource(bool useMirror) => _useMirror = useMirror;

    /// <summary>当前选中的下载源（整合包安装沿用它）。</summary>
    internal bool UseMirror => _useMirror;

    public async Task<IReadOnlyList<GameVersionInfo>> GetRemoteVersionsAsync()
    {
        // There is no cancellation and no fallback here, so a network or parse failure propagates
        // to the caller.
        using var manifest = JsonDocument.Parse(await GetStringAsync(ManifestUrl, _useMirror, CancellationToken.None).ConfigureAwait(false));
        return manifest.RootElement.GetProperty("versions").EnumerateArray()
            .Select(v => new GameVersionInfo(v.GetProperty("id").GetString()!, v.GetProperty("id").GetString()!, VersionSource.远程可下载,
                GameFileDownloader.Text(v, "type")))
            .ToList();
    }

    public IReadOnlyList<GameVersionInfo> GetInstalledVersions(string gameRoot)
    {
        var versionsDir = Path.Combine(gameRoot, "versions");
        if (!Directory.Exists(versionsDir))
        {
            return Array.Empty<GameVersionInfo>();
        }

        var result = new List<GameVersionInfo>();
        // Folders are taken in case-insensitive name order, and only those holding a JSON named
        // after the folder count as versions.
        foreach (var dir in Directory.EnumerateDirectories(versionsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var id = Path.GetFileName(dir);
            var jsonPath = Path.Combine(dir, id + ".json");
            if (!File.Exists(jsonPath))
            {
                continue;
            }

            string? type = null;
            var usable = false;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(jsonPath));
                type = GameFileDownloader.Text(document.RootElement, "type");
                var parent = GameFileDownloader.Text(document.RootElement, "inheritsFrom");
                // A version is usable when its folder has its own jar, or when it inherits from a
                // parent whose JSON exists. A malformed JSON leaves the version listed but
                // unusable and without a type.
                usable = File.Exists(Path.Combine(dir, id + ".jar"))
                    || (parent != null && File.Exists(Path.Combine(versionsDir, parent, parent + ".json")));
            }
            catch (JsonException)
            {
            }

            result.Add(new GameVersionInfo(id, id, VersionSource.本地已安装, type) { IsUsable = usable });
        }

        return result;
    }

    public Task<IReadOnlyList<string>> GetFabricLoaderVersionsAsync(string gameVersion)
        => GetMetaLoaderVersionsAsync(FabricMeta + gameVersion);

    public Task<IReadOnlyList<string>> GetQuiltLoaderVersionsAsync(string gameVersion)
        => GetMetaLoaderVersionsAsync(QuiltMeta + gameVersion);

    /// <summary>Forge 版本号（不含游戏版本前缀），新的在前。</summary>
    public async Task<IReadOnlyList<string>> GetForgeVersionsAsync(string gameVersion)
        => (await GetMavenVersionsAsync(ForgeMaven).ConfigureAwait(false))
            .Where(v => v.StartsWith(gameVersion + "-", StringComparison.Ordinal))
            .Select(v => v[(gameVersion.Length + 1)..])
            .ToList();

    /// <summary>NeoForge 版本号按游戏版本对应：1.20.4 → 20.4.x，1.21 → 21.0.x。</summary>
    public async Task<IReadOnlyList<string>> GetNeoForgeVersionsAsync(string gameVersion)
    {
        // An id such as 2.0, or one with a single part, yields an empty list without any network
        // call.
        var parts = gameVersion.Split('.');
        if (parts.Length < 2 || parts[0] != "1")
        {
            return Array.Empty<string>();
        }

        // The trailing dot stops prefix 20.4 from also matching 20.40.x.
        var prefix = parts[1] + "." + (parts.Length > 2 ? parts[2] : "0") + ".";
        return (await GetMavenVersionsAsync(NeoForgeMaven).ConfigureAwait(false))
            .Where(v => v.StartsWith(prefix, StringComparison.Ordinal))
            .ToList();
    }

    public async Task<InstallOutcome> InstallWithFallbackAsync(
        string gameVersion,
        string loader,
        string? loaderVersion,
        string gameRoot,
        bool useMirror,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        var failures = new List<string>();
        // Tries the chosen source first and then the other one. The first success returns at once,
        // and each failure's text is kept for the combined result.
        foreach (var mirror in new[] { useMirror, !useMirror })
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourceName = mirror ? "镜像源" : "官方源";
            // Each attempt gets a fresh linked source, so cancelling one attempt leaves the
            // caller's token and the next attempt untouched.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using var guard = new DownloadStallGuard(gameRoot, attempt, message => progress?.Report(new InstallProgress(message)));
            guard.Start();
            try
            {
                progress?.Report(new InstallProgress($"正在从{sourceName}安装 {gameVersion} {loader}"));
                var id = await InstallAsync(gameVersion, loader, loaderVersion, gameRoot, mirror, progress, attempt.Token).ConfigureAwait(false);
                return InstallOutcome.Ok(id, $"已安装 {id}（{sourceName}）");
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Caller cancellation is not caught and escapes. Otherwise, when the attempt's own
                // token was cancelled, the failure is reported as a stall instead of the exception
                // text.
                failures.Add($"{sourceName}：{(attempt.IsCancellationRequested ? "下载卡死" : ex.Message)}");
            }
        }

        return InstallOutcome.Fail(string.Join("；", failures));
    }

    /// <summary>
    /// Moves the folder first, then renames the JSON and the jar, then rewrites the id inside the
    /// JSON. An error partway through leaves the earlier steps in place.
    /// </summary>
    public static bool TryRenameVersion(string gameRoot, string fromId, string toId, out string? error)
    {
        error = null;
        var versionsDir = Path.Combine(gameRoot, "versions");
        var from = Path.Combine(versionsDir, fromId);
        var to = Path.Combine(versionsDir, toId);
        if (!Directory.Exists(from))
        {
            error = $"版本 {fromId} 不存在";
            return false;
        }

        // Renaming an id to a variant that differs only in letter case gets past this check.
        if (Directory.Exists(to) && !string.Equals(fromId, toId, StringComparison.OrdinalIgnoreCase))
        {
            error = $"版本 {toId} 已存在";
            return false;
        }

        try
        {
            Directory.Move(from, to);
            // Only files named after the old id are renamed; other files in the folder keep their
            // names.
            foreach (var extension in new[] { ".json", ".jar" })
            {
                var oldFile = Path.Combine(to, fromId + extension);
                if (File.Exists(oldFile))
                {
                    File.Move(oldFile, Path.Combine(to, toId + extension));
                }
            }

            var jsonPath = Path.Combine(to, toId + ".json");
            if (File.Exists(jsonPath))
            {
                // The JSON is written back compactly, so its original formatting is not kept.
                var json = JsonNode.Parse(File.ReadAllText(jsonPath))!;
                json["id"] = toId;
                File.WriteAllText(jsonPath, json.ToJsonString());
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            error = ex.Message;
            return false;
        }
    }

    private async Task<string> InstallAsync(string gameVersion, string loader, string? loaderVersion, string gameRoot, bool mirror,
        IProgress<InstallProgress>? progress, CancellationToken token)
    {
        // The base version is installed when its JSON is missing, and always for the two plain
        // choices so their files get re-verified. A loader install on an existing base skips this
        // step.
        if (!File.Exists(Path.Combine(gameRoot, "versions", gameVersion, gameVersion + ".json")) || loader is "原版" or "不安装")
        {
            await InstallVanillaAsync(gameVersion, gameRoot, mirror, progress, token).ConfigureAwait(false);
        }

        switch (loader)
        {
            case "原版":
            case "不安装":
                return gameVersion;
            case "Fabric":
            case "Quilt":
                var meta = loader == "Fabric" ? FabricMeta : QuiltMeta;
                // Without an explicit loader version, the first entry of the meta list is taken,
                // and an empty list throws.
                var version = loaderVersion ?? (await GetMetaLoaderVersionsAsync(meta + gameVersion).ConfigureAwait(false)).FirstOrDefault()
                    ?? throw new InvalidOperationException($"{loader} 没有适配 {gameVersion} 的版本");
                // The profile JSON is written unchanged to versions/<id>/<id>.json; nothing else
                // is downloaded for the loader at this point.
                var profile = JsonNode.Parse(await GetStringAsync($"{meta}{gameVersion}/{version}/profile/json", mirror, token).ConfigureAwait(false))!;
                var id = profile["id"]!.GetValue<string>();
                Directory.CreateDirectory(Path.Combine(gameRoot, "versions", id));
                await NetCompat.WriteAllTextAsync(Path.Combine(gameRoot, "versions", id, id + ".json"), profile.ToJsonString(), token).ConfigureAwait(false);
                return id;
            case "Forge":
            case "NeoForge":
                return await RunInstallerAsync(gameVersion, loader, loaderVersion, gameRoot, mirror, progress, token).ConfigureAwait(false);
            default:
                throw new InvalidOperationException("不支持的加载器：" + loader);
        }
    }

    private static async Task InstallVanillaAsync(string gameVersion, string gameRoot, bool mirror, IProgress<InstallProgress>? progress, CancellationToken token)
    {
        // Fetches the manifest, finds the exact id and saves that version's JSON with its hash
        // checked, then downloads its files with eight parallel slots. A failed file download
        // becomes an exception so the fallback can try the other source.
        progress?.Report(new InstallProgress($"获取 {gameVersion} 的版本信息"));
        using var manifest = JsonDocument.Parse(await GetStringAsync(ManifestUrl, mirror, token).ConfigureAwait(false));
        var entry = manifest.RootElement.GetProperty("versions").EnumerateArray()
            .FirstOrDefault(v => GameFileDownloader.Text(v, "id") == gameVersion);
        // FirstOrDefault over JsonElements returns the default element, whose kind is Undefined,
        // when no id matches.
        if (entry.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException($"版本列表里没有 {gameVersion}");
        }

        await GameFileDownloader.FetchAsync(Path.Combine(gameRoot, "versions", gameVersion, gameVersion + ".json"),
            GameFileDownloader.Source(entry.GetProperty("url").GetString()!, mirror), GameFileDownloader.Text(entry, "sha1"), token).ConfigureAwait(false);
        var files = await new GameFileDownloader().DownloadAsync(gameVersion, gameRoot, mirror, 8, progress, token).ConfigureAwait(false);
        if (!files.Success)
        {
            throw new InvalidOperationException(files.Message);
        }
    }

    /// <summary>Forge/NeoForge：下载安装器，用本机 Java 以 --installClient 运行，返回它写下的版本 id。</summary>
    private static async Task<string> RunInstallerAsync(string gameVersion, string loader, string? loaderVersion, string gameRoot, bool mirror,
        IProgress<InstallProgress>? progress, CancellationToken token)
    {
        var version = loaderVersion;
        if (string.IsNullOrWhiteSpace(version))
        {
            // A temporary service carries this attempt's mirror flag, so the version list comes
            // from the same source; these queries do not take the token.
            var service = new GameInstallationService();
            service.SetDownloadSource(mirror);
            version = (loader == "Forge" ? await service.GetForgeVersionsAsync(gameVersion).ConfigureAwait(false) : await service.GetNeoForgeVersionsAsync(gameVersion).ConfigureAwait(false))
                .FirstOrDefault() ?? throw new InvalidOperationException($"{loader} 没有适配 {gameVersion} 的版本");
        }

        // Forge joins the game and loader versions, e.g. 1.20.1 and 47.2.0 give 1.20.1-47.2.0.
        // NeoForge uses its version alone.
        var coordinate = loader == "Forge" ? $"{gameVersion}-{version}" : version;
        var url = loader == "Forge"
            ? $"{ForgeMaven}{coordinate}/forge-{coordinate}-installer.jar"
            : $"{NeoForgeMaven}{coordinate}/neoforge-{coordinate}-installer.jar";
        progress?.Report(new InstallProgress($"下载 {loader} {version} 安装器"));
        // The temp file name is built from loader and coordinate, so a repeat run overwrites the
        // same file. The finally block below removes it once the installer has run.
        var installer = Path.Combine(Path.GetTempPath(), $"lanralix-{loader}-{coordinate}-installer.jar");
        await NetCompat.WriteAllBytesAsync(installer, await NetCompat.GetByteArrayAsync(GameFileDownloader.Http, GameFileDownloader.Source(url, mirror), token).ConfigureAwait(false), token).ConfigureAwait(false);

        var runtimes = new JavaRuntimeService().Detect(cancellationToken: token);
        // Prefers the best runtime for the required Java feature version, then falls back to any
        // detected runtime.
        var java = JavaRuntimeService.PickBest(runtimes, gameVersion, JavaRuntimeService.RequiredFeatureVersion(gameRoot, gameVersion))
            ?? runtimes.FirstOrDefault()
            ?? throw new InvalidOperationException($"运行 {loader} 安装器需要 Java，本机没有找到");
        try
        {
            progress?.Report(new InstallProgress($"运行 {loader} 安装器"));
            // The new version id is found by comparing version folders before and after the run,
            // and the first new folder is returned. No new folder counts as failure even when the
            // exit code is 0.
            var before = ExistingVersionIds(gameRoot);
            var (exitCode, output) = await RunJavaAsync(java.JavaPath, gameRoot, token, "-jar", installer, "--installClient", gameRoot).ConfigureAwait(false);
            var created = ExistingVersionIds(gameRoot).Except(before, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (exitCode != 0 || created == null)
            {
                throw new InvalidOperationException($"{loader} 安装器失败（退出码 {exitCode}）：{output.Trim()}");
            }

            return created;
        }
        finally
        {
            File.Delete(installer);
        }
    }

    /// <summary>
    /// Returns a case-insensitive set of folder names, which is empty when the versions folder does
    /// not exist yet.
    /// </summary>
    internal static HashSet<string> ExistingVersionIds(string gameRoot)
    {
        var versionsDir = Path.Combine(gameRoot, "versions");
        return Directory.Exists(versionsDir)
            ? Directory.EnumerateDirectories(versionsDir).Select(d => Path.GetFileName(d)!).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    internal static async Task<(int ExitCode, string Output)> RunJavaAsync(string javaPath, string workingDirectory, CancellationToken token, params string[] arguments)
    {
        var start = new ProcessStartInfo(javaPath)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument separately, so paths containing spaces need no
        // quoting.
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动 Java：" + javaPath);
        // Both streams are read while the process runs, so a process that writes a lot does not
        // stall on a full pipe.
        var stdout = process.StandardOutput.ReadToEndAsync(token);
        var stderr = process.StandardError.ReadToEndAsync(token);
        try
        {
            await process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed, an already-exited process is
            // ignored, and the cancellation still propagates.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }

        // The output is all of stdout followed by all of stderr, not interleaved.
        return (process.ExitCode, await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false));
    }

    private async Task<IReadOnlyList<string>> GetMetaLoaderVersionsAsync(string url)
    {
        using var document = JsonDocument.Parse(await GetStringAsync(url, _useMirror, CancellationToken.None).ConfigureAwait(false));
        // Entries without a loader.version string are dropped, and the order follows the meta
        // response.
        return document.RootElement.EnumerateArray()
            .Select(v => v.TryGetProperty("loader", out var l) ? GameFileDownloader.Text(l, "version") : null)
            .OfType<string>()
            .ToList();
    }

    /// <summary>maven-metadata.xml 里的版本，新的在前。</summary>
    private async Task<IReadOnlyList<string>> GetMavenVersionsAsync(string artifactUrl)
    {
        var xml = XDocument.Parse(await GetStringAsync(artifactUrl + "maven-metadata.xml", _useMirror, CancellationToken.None).ConfigureAwait(false));
        // Reverses document order so the last-listed versions come first.
        return xml.Descendants("version").Select(v => v.Value.Trim()).Reverse().ToList();
    }

    /// <summary>
    /// Every string request in this class goes through Source, so the mirror flag rewrites known
    /// official prefixes.
    /// </summary>
    private static Task<string> GetStringAsync(string url, bool mirror, CancellationToken token)
        => NetCompat.GetStringAsync(GameFileDownloader.Http, GameFileDownloader.Source(url, mirror), token);
}
