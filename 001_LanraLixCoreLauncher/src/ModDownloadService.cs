/*
 * Searches Modrinth and downloads mod jars from it, and also fetches OptiFine by reading
 * optifine.net pages to find a download key. Every request goes through one static HttpClient.
 * JSON replies are parsed with JsonDocument, and fields are read through GetString, which turns a
 * missing or non-string value into an empty string. DownloadAsync looks up a project's versions
 * for one game version and loader, picks one file, checks that its name stays inside the mods
 * folder, streams it to a .part file and then moves it into place. DownloadIrisAsync chains two
 * DownloadAsync calls, and GetProjectVersionsAsync returns an empty list on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 客户端模组下载（Modrinth）：搜索模组，并把 .jar 直接下载进
/// 用户的 mods 目录。不连接 Modrinth 账号——下载是匿名的、不需要 token。
/// </summary>
public sealed class ModDownloadService
{
    static HttpClient CreateClient()
    {
        // The ten-minute timeout covers whole jar downloads as well as the small API lookups,
        // because every method here shares this client.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(
            "LanraLixLauncher/0.1 (launcher.example)");
        return c;
    }
    /// <summary>
    /// Created once for the type, so every instance and every call reuses the same client and its
    /// headers.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    /// <summary>按游戏版本与加载器搜索 Modrinth；取前 20 条。</summary>
    public async Task<IReadOnlyList<ModSearchResult>> SearchAsync(string query, string? gameVersion = null, string? loader = null, string projectType = "mod", CancellationToken cancellationToken = default)
    {
        // Each filter becomes its own one-element array inside the outer facets array. For query
        // "x", game version 1.20.1 and loader "Fabric", the facets are
        // [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]].
        var facets = new List<string> { "[\"project_type:" + projectType + "\"]" };   // 只要相应类型
        if (!string.IsNullOrWhiteSpace(gameVersion)) facets.Add("[\"versions:" + gameVersion + "\"]");
        // The loader filter applies only to the "mod" project type. The literal "原版" is skipped
        // here, and any name LoaderSlug does not know gives an empty slug, so it adds no category
        // either.
        if (projectType == "mod" && !string.IsNullOrWhiteSpace(loader) && !string.Equals(loader, "原版", StringComparison.Ordinal))
        {
            var slug = LoaderSlug(loader);   // Modrinth 用名称作 category
            if (!string.IsNullOrWhiteSpace(slug)) facets.Add("[\"categories:" + slug + "\"]");
        }
        var url = "https://api.modrinth.com/v2/search?query=" + Uri.EscapeDataString(query)
                + "&limit=20&index=relevance&facets=" + Uri.EscapeDataString("[" + string.Join(",", facets) + "]");
        using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var json = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var list = new List<ModSearchResult>();
        // A reply without a "hits" property gives an empty list instead of an error.
        if (!doc.RootElement.TryGetProperty("hits", out var hits)) return list;
        foreach (var h in hits.EnumerateArray())
        {
            // Missing text fields become empty strings through GetString. A missing or non-string
            // icon becomes null, and a missing or non-integer download count becomes 0.
            list.Add(new ModSearchResult(
                GetString(h, "project_id"),
                GetString(h, "title"),
                GetString(h, "slug"),
                GetString(h, "description"),
                h.TryGetProperty("icon_url", out var icon) && icon.ValueKind == JsonValueKind.String ? icon.GetString() : null,
                h.TryGetProperty("downloads", out var dl) && dl.TryGetInt64(out var d) ? d : 0L,
                GetString(h, "author")));
        }
        return list;
    }

    /// <summary>按所选版本把模组 jar 下载到 mods 目录。</summary>
    public async Task<ModInstallOutcome> DownloadAsync(string projectId, string gameVersion, string loader, string modsDirectory, IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // This is declared outside the try so the finally block can remove the partial file. It
        // stays null when the method returns before the download starts.
        string? partPath = null;
        try
        {
            progress?.Report(new InstallProgress("正在查询模组文件", 10));
            var slug = LoaderSlug(loader);
            // The game version and loader are wrapped as one-element JSON arrays before escaping.
            // When the loader maps to no slug, the loaders parameter is left off entirely.
            var url = "https://api.modrinth.com/v2/project/" + projectId
                    + "/version?game_versions=" + Uri.EscapeDataString("[\"" + gameVersion + "\"]")
                    + (string.IsNullOrWhiteSpace(slug) ? string.Empty : "&loaders=" + Uri.EscapeDataString("[\"" + slug + "\"]"));
            using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // An empty array means Modrinth has no version matching this game version and loader,
            // which is reported as a normal failure and not thrown.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return ModInstallOutcome.Fail("该模组没有适配 " + gameVersion + " / " + loader + " 的文件。");

            JsonElement? file = null;
            var versionNumber = string.Empty;
            // Only the first version in the reply that has a non-empty files array is used. Later
            // versions are never looked at.
            foreach (var ver in doc.RootElement.EnumerateArray())
            {
                if (!ver.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array || files.GetArrayLength() == 0) continue;
                var pick = files.EnumerateArray().FirstOrDefault(f => f.TryGetProperty("primary", out var pr) && pr.ValueKind == JsonValueKind.True);
                // FirstOrDefault on JsonElement yields a default element whose kind is Undefined,
                // not Object, so that case falls back to the first file.
                if (pick.ValueKind != JsonValueKind.Object) pick = files[0];
                file = pick; versionNumber = GetString(ver, "version_number"); break;
            }
            if (file is null) return ModInstallOutcome.Fail("没有找到可下载的模组文件。");

            var fileName = GetString(file.Value, "filename");
            var downloadUrl = GetString(file.Value, "url");
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(downloadUrl))
                return ModInstallOutcome.Fail("模组文件信息不完整。");

            Directory.CreateDirectory(modsDirectory);
            // An existing file with the same name is replaced once the new one is complete.
            var targetPath = Path.Combine(modsDirectory, fileName);   // 若同名则覆盖（已下载的 jar）
            // Appending the file name from the API to the folder could climb out of it, for
            // example with "../x.jar". Such names are refused before anything is written.
            if (!IsInsideDirectory(modsDirectory, targetPath))
                return ModInstallOutcome.Fail("模组文件名无效：" + fileName);
            progress?.Report(new InstallProgress("正在下载 " + fileName, 40));
            // The jar is written beside its target and moved over it only once complete, so a
            // broken or cancelled download never leaves a truncated jar in the mods folder.
            partPath = targetPath + ".part";
            using (var download = await Http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                download.EnsureSuccessStatusCode();
                // When the server sends no Content-Length, total stays 0. Progress then shows a
                // fixed 40 instead of a ratio.
                var total = download.Content.Headers.ContentLength ?? 0L;
                var buffer = new byte[81920];
                var written = 0L;
                var lastReport = DateTime.UtcNow;
                using (var source = await NetCompat.ReadAsStreamAsync(download.Content, cancellationToken).ConfigureAwait(false))
                using (var target = File.Create(partPath))
                {
                    int read;
                    while ((read = await NetCompat.ReadAsyncTask(source, buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await NetCompat.WriteAsync(target, buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        written += read;
                        var now = DateTime.UtcNow;
                        // Reports are limited to one every 200 ms, plus one when the byte count
                        // reaches the known total, so the progress callback is not flooded on
                        // every 80 KB chunk.
                        if ((now - lastReport).TotalMilliseconds >= 200 || (total > 0 && written >= total))
                        {
                            lastReport = now;
                            // Clamped to 99 so that 100 is reported only after the move succeeds.
                            // For example, 500,000 of 1,000,000 bytes gives 50.
                            var percent = total > 0 ? (int)NetCompat.Clamp(written * 100.0 / total, 0, 99) : 40;
                            progress?.Report(new InstallProgress("正在下载 " + fileName, percent, "当前文件：" + fileName, fileName, written, total));
                        }
                    }
                }
            }
            // The move happens after both streams are disposed, so the .part file is fully flushed
            // and closed before it replaces any jar of the same name.
            NetCompat.MoveFile(partPath, targetPath, overwrite: true);
            progress?.Report(new InstallProgress("模组下载完成", 100));
            var versionText = string.IsNullOrWhiteSpace(versionNumber) ? string.Empty : "（" + versionNumber + "）";
            return ModInstallOutcome.Ok(targetPath, "已下载 " + fileName + versionText + " → " + modsDirectory);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested) { return ModInstallOutcome.Fail("模组下载失败：" + exception.Message); }
        finally { if (partPath != null) File.Delete(partPath); }
    }

    /// <summary>把 UI 里的加载器名（Fabric / Forge …）映射成 Modrinth loaders category。</summary>
    static string LoaderSlug(string? loader)
        => (loader?.Trim().ToLowerInvariant()) switch
        {
            "forge" => "forge", "fabric" => "fabric", "neoforge" => "neoforge", "quilt" => "quilt", _ => string.Empty
        };

    /// <summary>返回该 Modrinth 项目在所选游戏版本/加载器下可用的版本号列表（version_number，最新在前）。无则空。</summary>
    public async Task<IReadOnlyList<string>> GetProjectVersionsAsync(string projectSlugOrId, string? gameVersion = null, string? loader = null, CancellationToken cancellationToken = default)
    {
        // Every failure, including a bad status, a non-array reply or a parse error, yields an
        // empty list rather than an exception.
        try
        {
            var slug = LoaderSlug(loader);
            var url = "https://api.modrinth.com/v2/project/" + projectSlugOrId + "/version";
            var q = new List<string>();
            if (!string.IsNullOrWhiteSpace(gameVersion)) q.Add("game_versions=" + Uri.EscapeDataString("[\"" + gameVersion + "\"]"));
            if (!string.IsNullOrWhiteSpace(slug)) q.Add("loaders=" + Uri.EscapeDataString("[\"" + slug + "\"]"));
            // With neither filter set, the URL has no query string and asks for all of the
            // project's versions.
            if (q.Count > 0) url += "?" + string.Join("&", q);
            using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Array.Empty<string>();
            var json = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
            // Entries without a string version_number are dropped. The rest keep the order in
            // which the reply lists them.
            return doc.RootElement.EnumerateArray().Select(v => GetString(v, "version_number")).Where(v => v.Length > 0).ToList();
        }
        catch (Exception) { return Array.Empty<string>(); }   // 接口不可用 → 没有版本列表，外层给固定选项
    }

    /// <summary>一键下载 Iris（含其依赖 Sodium）到 mods 目录。</summary>
    public async Task<ModInstallOutcome> DownloadIrisAsync(string gameVersion, string loader, string modsDirectory, IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var iris = await DownloadAsync("iris", gameVersion, loader, modsDirectory, progress, cancellationToken).ConfigureAwait(false);
        // The second project is fetched only after the first succeeds. If the first fails, its
        // outcome is returned unchanged.
        if (!iris.Success) return iris;
        var sodium = await DownloadAsync("sodium", gameVersion, loader, modsDirectory, progress, cancellationToken).ConfigureAwait(false);
        return sodium.Success
            ? ModInstallOutcome.Ok(iris.FilePath ?? sodium.FilePath ?? modsDirectory, iris.Message + " 并已安装依赖 Sodium。")
            : ModInstallOutcome.Fail(iris.Message + "\n但 Iris 依赖的 Sodium 下载失败：" + sodium.Message);
    }

    /// <summary>下载 OptiFine：OptiFine 没有 Modrinth API，从 optifine.net 解析该版本的 key 并下载（放到目标目录）。</summary>
    public async Task<ModInstallOutcome> DownloadOptiFineAsync(string gameVersion, string targetDirectory, IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            progress?.Report(new InstallProgress("正在查询 OptiFine 版本", 10));
            var page = await NetCompat.GetStringAsync(Http, "https://optifine.net/downloads", cancellationToken).ConfigureAwait(false);
            // Only links whose file name starts with OptiFine_ followed by the escaped game
            // version match. The first match on the page is the one downloaded.
            var matches = Regex.Matches(page, @"adloadx\?f=(OptiFine_" + Regex.Escape(gameVersion) + @"_[A-Za-z0-9_.]+\.jar)");
            if (matches.Count == 0)
                return ModInstallOutcome.Fail("OptiFine 官网没有找到适配 " + gameVersion + " 的版本（可去 optifine.net 手动下载）。");
            var fileName = matches[0].Groups[1].Value;
            progress?.Report(new InstallProgress("正在解析 " + fileName + " 的下载地址", 35));
            var adPage = await NetCompat.GetStringAsync(Http, "https://optifine.net/adloadx?f=" + fileName, cancellationToken).ConfigureAwait(false);
            // The key may appear after "&" or "&amp;", depending on how the page encodes the link.
            // Without a key, a manual download is required.
            var keyMatch = Regex.Match(adPage, @"downloadx\?f=[^""']*?&(?:amp;)?x=([A-Za-z0-9]+)");
            if (!keyMatch.Success)
                return ModInstallOutcome.Fail("OptiFine 下载页需要人工确认（赞助页），请到 optifine.net 手动下载。");

            // The key captured from the second page is appended to build the final download link.
            var downloadUrl = "https://optifine.net/downloadx?f=" + fileName + "&x=" + keyMatch.Groups[1].Value;
            Directory.CreateDirectory(targetDirectory);
            var targetPath = Path.Combine(targetDirectory, fileName);
            progress?.Report(new InstallProgress("正在下载 " + fileName, 60));
            using (var response = await Http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Unlike DownloadAsync, this writes straight to the target path with no progress
                // between 60 and 100.
                using (var source = await NetCompat.ReadAsStreamAsync(response.Content, cancellationToken).ConfigureAwait(false))
                using (var destination = File.Create(targetPath))
                    await source.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
            }
            progress?.Report(new InstallProgress("OptiFine 下载完成", 100));
            return ModInstallOutcome.Ok(targetPath, "已下载 " + fileName + " → " + targetDirectory + "。OptiFine 需要手动运行一次安装器完成注入。");
        }
        catch (Exception exception) { return ModInstallOutcome.Fail("OptiFine 下载失败：" + exception.Message); }
    }

    static string GetString(JsonElement element, string property)
        => element.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    static bool IsInsideDirectory(string directory, string path)
    {
        var root = Path.GetFullPath(directory);
        // The trailing separator stops a sibling folder with the same prefix from passing. For
        // example, root "/a/mods/" rejects "/a/mods2/x.jar", which a bare "/a/mods" prefix would
        // accept.
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            root += Path.DirectorySeparatorChar;
        // Both sides go through GetFullPath, so ".." segments are resolved before the comparison.
        // The comparison ignores case.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
