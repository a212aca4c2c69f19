/*
 * Sends CurseForge project/file id pairs to a LanraLix server in batches and collects the URL and
 * file name it returns for each. ResolveAsync de-duplicates the pairs, posts each batch of up to
 * 100 as files: ["projectId/fileId", ...] and merges every usable entry into one dictionary keyed
 * by the server's entry names. Failed batches and entries without a URL are left out, so callers
 * treat a missing key as unresolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher;

/// <summary>一次解析得到的 CurseForge 文件地址与文件名。</summary>
/// <param name="Url">CDN 地址（可能已经过期，供参考）。</param>
/// <param name="Name">文件名；取不到时为 null，下载端会再走一遍 CDN 候选拼取文件名。</param>
public sealed record ResolvedCurseFile(string Url, string? Name);

/// <summary>
/// 使用 LanraLix 服务端的 <c>POST /api/v1/curseforge/resolve</c> 接口解析 CurseForge 文件地址
/// （维护者填写的 API Key 只保存在这台服务器上）。
/// </summary>
public sealed class ServerCurseForgeResolver : ICurseForgeUrlResolver
{
    /// <summary>单次批量解析的文件数。</summary>
    private const int ChunkSize = 100;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    /// <param name="endpoint">LanraLix 服务端入口。</param>
    /// <param name="clientKey"><c>X-Client-Key</c>；服务端开启 <c>launcher</c> 作用域校验时必须提供。</param>
    public ServerCurseForgeResolver(string endpoint, string clientKey)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(endpoint.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60)
        };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Key", clientKey);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LanraLixLauncher/1.0");
    }

    public async Task<IReadOnlyDictionary<string, ResolvedCurseFile>> ResolveAsync(
        IReadOnlyList<(string ProjectId, string FileId)> files,
        CancellationToken cancellationToken = default)
    {
        // Keys compare without case; a key returned again in a later batch overwrites the earlier
        // entry.
        var result = new Dictionary<string, ResolvedCurseFile>(StringComparer.OrdinalIgnoreCase);
        // Distinct compares the tuples by value; for example, 250 distinct pairs become batches of
        // 100, 100 and 50.
        foreach (var chunk in NetCompat.Chunk(files.Distinct(), ChunkSize))
        {
            // Cancelling between batches throws and discards the results gathered so far.
            cancellationToken.ThrowIfCancellationRequested();
            var request = new { files = chunk.Select(f => $"{f.ProjectId}/{f.FileId}").ToList() };
            using var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(request, Json), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("api/v1/curseforge/resolve", content, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                continue; // 解析失败时下载逻辑会退回文件名候选拼取，单批失败不影响整体。
            using var stream = await NetCompat.ReadAsStreamAsync(response.Content, cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!document.RootElement.TryGetProperty("files", out var entries) || entries.ValueKind != JsonValueKind.Object)
                continue;
            foreach (var entry in entries.EnumerateObject())
            {
                var url = entry.Value.TryGetProperty("url", out var urlNode) ? urlNode.GetString() : null;
                if (string.IsNullOrWhiteSpace(url))
                    continue;
                var name = entry.Value.TryGetProperty("name", out var nameNode) ? nameNode.GetString() : null;
                // The key is the property name the server sent back, not one rebuilt from the
                // requested pair.
                result[entry.Name] = new ResolvedCurseFile(url!, name);
            }
        }
        return result;
    }
}
