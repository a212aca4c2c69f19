/*
 * Brings one version's files up to date on disk. It walks the version JSON and its inheritsFrom
 * parents to gather the client jar, the libraries and the asset index, and fetches the index first
 * so its objects can be listed. It then hashes or downloads the gathered files in parallel behind
 * a semaphore, counting with Interlocked, collecting errors under a lock and returning one
 * summary. Each download here goes through Source for mirror rewriting and through FetchAsync,
 * which checks the hash before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 补齐一个版本（沿 inheritsFrom 继承链）运行所需的文件：客户端 jar、库文件、资源索引与资源文件。
/// 已存在且 SHA-1 相符的文件跳过；同时下载的文件数不超过 maxConcurrency。
/// </summary>
public sealed class GameFileDownloader
{
    /// <summary>
    /// One client shared by the downloader and the installation service. The ten-minute timeout is
    /// meant to cover whole large files such as installer jars.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private const string Mirror = "https://bmclapi2.bangbang93.com/";

    /// <summary>官方地址前缀 → 镜像（与官方同样的目录布局）。</summary>
    private static readonly (string Official, string Mirrored)[] MirrorPrefixes =
    {
        ("https://piston-meta.mojang.com/", Mirror),
        ("https://launchermeta.mojang.com/", Mirror),
        ("https://piston-data.mojang.com/", Mirror),
        ("https://launcher.mojang.com/", Mirror),
        ("https://libraries.minecraft.net/", Mirror + "maven/"),
        ("https://resources.download.minecraft.net/", Mirror + "assets/"),
        ("https://maven.minecraftforge.net/", Mirror + "maven/"),
        ("https://maven.neoforged.net/releases/", Mirror + "maven/"),
        ("https://maven.fabricmc.net/", Mirror + "maven/"),
        ("https://maven.quiltmc.org/repository/release/", Mirror + "maven/"),
        ("https://meta.fabricmc.net/", Mirror + "fabric-meta/"),
        ("https://meta.quiltmc.org/", Mirror + "quilt-meta/"),
    };

    /// <summary>按下载源改写官方地址：useMirror 为 false 时原样返回。</summary>
    internal static string Source(string url, bool useMirror)
    {
        if (!useMirror)
        {
            return url;
        }

        // The first matching prefix wins, and matching ignores case; e.g. a library URL becomes
        // Mirror + "maven/" + the rest of its path after the official prefix. URLs that match no
        // prefix pass through unchanged.
        foreach (var (official, mirrored) in MirrorPrefixes)
        {
            if (url.StartsWith(official, StringComparison.OrdinalIgnoreCase))
            {
                return mirrored + url[official.Length..];
            }
        }

        return url;
    }

    public async Task<GameFilesResult> DownloadAsync(
        string versionId,
        string gameRoot,
        bool useMirror,
        int maxConcurrency,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        List<FileTask> files;
        // Collection errors of these kinds end the call early with a result that counts one
        // failure and nothing downloaded or skipped.
        try
        {
            files = await CollectAsync(versionId, gameRoot, useMirror, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or JsonException or HttpRequestException or InvalidOperationException)
        {
            return new GameFilesResult(false, 0, 0, 1, "读取版本文件清单失败：" + ex.Message);
        }

        int downloaded = 0, skipped = 0, failed = 0, done = 0;
        var errors = new List<string>();
        // The semaphore always gets at least one slot, so a maxConcurrency of 0 or less still lets
        // downloads proceed one at a time.
        using var gate = new SemaphoreSlim(Math.Max(1, maxConcurrency));
        var tasks = files.Select(async file =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A file already on disk is checked before any network call, so a rerun downloads
                // only missing or changed files.
                if (await IsCurrentAsync(file.Path, file.Sha1, file.Size, cancellationToken).ConfigureAwait(false))
                {
                    Interlocked.Increment(ref skipped);
                }
                else
                {
                    await FetchAsync(file.Path, Source(file.Url, useMirror), file.Sha1, cancellationToken).ConfigureAwait(false);
                    Interlocked.Increment(ref downloaded);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Caller-requested cancellation is not caught and propagates through WhenAll. Any
                // other error, including a timeout's cancellation exception, counts as one failed
                // file while the remaining files keep going.
                Interlocked.Increment(ref failed);
                lock (errors)
                {
                    errors.Add(Path.GetFileName(file.Path) + "：" + ex.Message);
                }
            }
            finally
            {
                // Released in finally so a failing file never holds a slot. Progress is reported
                // once per file, whether it succeeded or failed.
                gate.Release();
                var count = Interlocked.Increment(ref done);
                // The percentage uses integer division, e.g. 3 of 8 files gives 300 / 8 = 37.
                progress?.Report(new InstallProgress($"下载游戏文件（{count}/{files.Count}）", files.Count == 0 ? 100 : count * 100 / files.Count,
                    File: Path.GetFileName(file.Path)));
            }
        });
        await Task.WhenAll(tasks).ConfigureAwait(false);

        // Only the first five error messages go into the summary, while failed still counts all of
        // them.
        var message = failed == 0
            ? $"游戏文件已就绪：下载 {downloaded} 个，跳过 {skipped} 个。"
            : $"有 {failed} 个文件下载失败：" + string.Join("；", errors.Take(5));
        return new GameFilesResult(failed == 0, downloaded, skipped, failed, message);
    }

    private sealed record FileTask(string Path, string Url, string? Sha1, long Size);

    /// <summary>
    /// Walks at most eight levels, starting at the requested version and moving toward its parents,
    /// so a child's entries are seen before its parents'.
    /// </summary>
    private static async Task<List<FileTask>> CollectAsync(string versionId, string gameRoot, bool useMirror, CancellationToken cancellationToken)
    {
        var files = new List<FileTask>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? assetIndexId = null, assetIndexUrl = null, assetIndexSha1 = null;
        var clientTaken = false;
        var current = versionId;
        for (var depth = 0; depth < 8 && !string.IsNullOrWhiteSpace(current); depth++)
        {
            var jsonPath = Path.Combine(gameRoot, "versions", current, current + ".json");
            using var document = JsonDocument.Parse(await NetCompat.ReadAllTextAsync(jsonPath, cancellationToken).ConfigureAwait(false));
            var root = document.RootElement;

            // The first version in the chain that names a client download supplies the jar, stored
            // in that version's own folder; parents further up are not used for it.
            if (!clientTaken && root.TryGetProperty("downloads", out var downloads) && downloads.TryGetProperty("client", out var client)
                && client.TryGetProperty("url", out var clientUrl))
            {
                clientTaken = true;
                files.Add(new FileTask(Path.Combine(gameRoot, "versions", current, current + ".jar"), clientUrl.GetString()!,
                    Text(client, "sha1"), client.TryGetProperty("size", out var size) ? size.GetInt64() : 0));
            }

            if (assetIndexId == null && root.TryGetProperty("assetIndex", out var assetIndex))
            {
                assetIndexId = Text(assetIndex, "id");
                assetIndexUrl = Text(assetIndex, "url");
                assetIndexSha1 = Text(assetIndex, "sha1");
            }

            if (root.TryGetProperty("libraries", out var libraries) && libraries.ValueKind == JsonValueKind.Array)
            {
                foreach (var library in libraries.EnumerateArray())
                {
                    if (!MinecraftLibraryRules.IsAllowedForThisSystem(library))
                    {
                        continue;
                    }

                    var resolved = MinecraftLibraryRules.ResolveFiles(library).ToList();
                    // When no downloadable files resolve, the library's Maven name gives a
                    // relative path under the library's own url, or under the default repository,
                    // with its size unknown.
                    if (resolved.Count == 0 && Text(library, "name") is { } name && MavenArtifact.TryParse(name, out var artifact))
                    {
                        var repository = Text(library, "url") ?? "https://libraries.minecraft.net/";
                        resolved.Add((artifact.RelativePath, repository.TrimEnd('/') + "/" + artifact.RelativePath, Text(library, "sha1"), 0));
                    }

                    foreach (var (relative, url, sha1, size) in resolved)
                    {
                        // Relative paths already seen are dropped, so a library listed by both
                        // child and parent downloads once. Entries without a URL are skipped.
                        if (!string.IsNullOrWhiteSpace(url) && seen.Add(relative))
                        {
                            files.Add(new FileTask(Path.Combine(gameRoot, "libraries", relative.Replace('/', Path.DirectorySeparatorChar)), url, sha1, size));
                        }
                    }
                }
            }

            current = Text(root, "inheritsFrom");
        }

        // The index is fetched here, outside the semaphore and progress counts, because its
        // objects list is needed to build the asset entries.
        if (assetIndexId != null && assetIndexUrl != null)
        {
            var indexFile = new FileTask(Path.Combine(gameRoot, "assets", "indexes", assetIndexId + ".json"), assetIndexUrl, assetIndexSha1, 0);
            if (!await IsCurrentAsync(indexFile.Path, indexFile.Sha1, 0, cancellationToken).ConfigureAwait(false))
            {
                await FetchAsync(indexFile.Path, Source(indexFile.Url, useMirror), indexFile.Sha1, cancellationToken).ConfigureAwait(false);
            }

            using var index = JsonDocument.Parse(await NetCompat.ReadAllTextAsync(indexFile.Path, cancellationToken).ConfigureAwait(false));
            if (index.RootElement.TryGetProperty("objects", out var objects))
            {
                foreach (var asset in objects.EnumerateObject())
                {
                    var hash = Text(asset.Value, "hash");
                    // Assets are addressed by hash: a hash "ab12…" is stored under
                    // objects/ab/ab12… and fetched from the same two-level path. Duplicates are
                    // dropped through the same seen set as library paths.
                    if (hash is { Length: > 2 } && seen.Add(hash))
                    {
                        files.Add(new FileTask(Path.Combine(gameRoot, "assets", "objects", hash[..2], hash),
                            $"https://resources.download.minecraft.net/{hash[..2]}/{hash}", hash,
                            asset.Value.TryGetProperty("size", out var size) ? size.GetInt64() : 0));
                    }
                }
            }
        }

        return files;
    }

    /// <summary>文件已存在且 SHA-1 相符（没有 SHA-1 时大小相符或大小未知）。</summary>
    internal static async Task<bool> IsCurrentAsync(string path, string? sha1, long size, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // Without a hash, size decides: a known size must match exactly, and a size of 0 or less
        // accepts any existing file.
        if (string.IsNullOrWhiteSpace(sha1))
        {
            return size <= 0 || new FileInfo(path).Length == size;
        }

        using var stream = File.OpenRead(path);
        // The hex comparison ignores case, so uppercase hashes in a manifest still match.
        return string.Equals(await NetCompat.Sha1HexAsync(stream, cancellationToken).ConfigureAwait(false), sha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>下载到 path；给了 SHA-1 时先校验，不符则抛 InvalidDataException、不落盘。</summary>
    internal static async Task FetchAsync(string path, string url, string? sha1, CancellationToken cancellationToken)
    {
        // The whole body is held in memory so it can be hashed before anything touches the disk.
        var bytes = await NetCompat.GetByteArrayAsync(Http, url, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(sha1)
            && !string.Equals(Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(bytes)), sha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(Path.GetFileName(path) + " 的 SHA-1 不匹配");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a .part sibling and then moved over the target, so an interrupted write
        // leaves a partial .part file rather than a partial file at path.
        var temp = path + ".part";
        await NetCompat.WriteAllBytesAsync(temp, bytes, cancellationToken).ConfigureAwait(false);
        NetCompat.MoveFile(temp, path, overwrite: true);
    }

    /// <summary>
    /// Returns null unless element is an object holding name as a JSON string, so missing, null or
    /// numeric values all read as null.
    /// </summary>
    internal static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
