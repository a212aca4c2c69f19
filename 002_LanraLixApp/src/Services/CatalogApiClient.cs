/*
 * Wraps one HttpClient aimed at a catalog service and turns its JSON endpoints into typed calls.
 * Read calls for the manifest, full catalog, changes, statuses, tips, heat ranking and boosts go
 * through the private generic SendAsync. SendAsync sends a GET, can attach an ETag, retries thrown
 * failures after the waits in RetryDelays, and reports the outcome as a FetchResult instead of
 * throwing. Submissions, events and metrics POST JSON bodies built with the shared Json options
 * plus an X-Client-Key header, and report failure as false or a message. All requests share the
 * client's base address, user agent and 20-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;
using LanraLix.Core.Models;

namespace LanraLix.App.Services;

/// <summary>远程目录 API 客户端。</summary>
public sealed class CatalogApiClient
{
    private readonly HttpClient _http;

    public CatalogApiClient(string? endpoint = null)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri((endpoint ?? "http://203.0.113.10/mcsl-server").TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LanraLixLauncher/0.2");
    }

    /// <summary>
    /// Returns the base as normalized by the constructor, so it ends with "/".
    /// </summary>
    public string Endpoint => _http.BaseAddress?.ToString() ?? string.Empty;

    public Task<FetchResult<CatalogManifestDto>> GetManifestAsync(string? etag, CancellationToken token = default)
        => SendAsync<CatalogManifestDto>("api/v1/catalog/manifest", etag, token);

    public Task<FetchResult<CatalogDocumentDto>> GetFullCatalogAsync(string? etag, CancellationToken token = default)
        => SendAsync<CatalogDocumentDto>("api/v1/catalog", etag, token);

    /// <summary>
    /// The changes feed takes a numeric cursor in the query and never sends an ETag.
    /// </summary>
    public Task<FetchResult<CatalogChangesDto>> GetChangesAsync(int since, CancellationToken token = default)
        => SendAsync<CatalogChangesDto>($"api/v1/catalog/changes?since={since}", null, token);

    /// <summary>查询状态摘要：返回该批 id 的摘要。</summary>
    public async Task<IReadOnlyList<CatalogStatusDto>> GetStatusesAsync(
        IEnumerable<string> ids, CancellationToken token = default)
    {
        // Blank ids are dropped and ids differing only in case collapse to one, so empty or
        // all-blank input returns below without any request.
        var list = ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return Array.Empty<CatalogStatusDto>();

        var result = new List<CatalogStatusDto>();
        // For example, 250 distinct ids become three GETs carrying 100, 100 and 50 ids.
        foreach (var chunk in NetCompat.Chunk(list, 100)) // 每批 100 个
        {
            // Each id is percent-encoded on its own before joining, so reserved characters inside
            // an id, commas included, are escaped and only the joining commas stay literal.
            var query = string.Join(",", chunk.Select(Uri.EscapeDataString));
            var fetch = await SendAsync<List<CatalogStatusDto>>($"api/v1/status?ids={query}", null, token).ConfigureAwait(false);
            // A chunk whose fetch yields no value adds nothing, so the returned list may cover
            // only some of the requested ids; entries keep chunk order.
            if (fetch.Value != null) result.AddRange(fetch.Value);
        }
        return result;
    }

    /// <summary>获取提示语列表。</summary>
    public Task<FetchResult<List<string>>> GetTipsAsync(CancellationToken token = default)
        => SendAsync<List<string>>("api/v1/tips", null, token);

    /// <summary>提交收录/修改申请。</summary>
    public async Task<(bool ok, string message)> SubmitServerAsync(
        string mode, string? threadUrl, ServerEntry entry, string deviceId, CancellationToken token = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/submit")
            {
                Content = JsonContent.Create(new { mode, deviceId, threadUrl, entry }, options: Json),
            };
            request.Headers.Add("X-Client-Key", "YOUR_CLIENT_KEY");
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
            // A 429 is answered before the body is read, with a fixed daily-limit message whatever
            // the server sent.
            if (response.StatusCode == (HttpStatusCode)429)
                return (false, "今天提交的次数已达上限，请明天再试。");

            var text = await NetCompat.ReadAsStringAsync(response.Content, token).ConfigureAwait(false);
            // The failure text carries the numeric status plus the server's message or error
            // field, for example "(400)" followed by that text.
            if (!response.IsSuccessStatusCode)
                return (false, $"提交失败（{(int)response.StatusCode}）：{ExtractMessage(text)}");
            // A success whose body has no non-empty message falls back to the default "awaiting
            // manual review" text.
            return (true, ExtractMessage(text) is { Length: > 0 } m ? m : "已提交，等待人工审核。");
        }
        catch (Exception ex)
        {
            // Any exception, including timeout or cancellation, becomes a failed tuple;
            // submissions are never retried.
            return (false, "提交失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Prefers "message" over "error"; a body that is not valid JSON yields an empty string.
    /// </summary>
    private static string ExtractMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? string.Empty
                 : doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? string.Empty
                 : string.Empty;
        }
        catch (JsonException) { return string.Empty; }
    }

    /// <summary>上报事件。带重试，并附带客户端密钥。</summary>
    public async Task<bool> SendEventAsync(string deviceId, string kind, string? serverId, CancellationToken token = default)
    {
        // Only thrown exceptions are retried; a response with an error status returns false at
        // once. With three delays, there are at most four attempts.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/events")
                {
                    Content = JsonContent.Create(new { deviceId, kind, serverId }, options: Json),
                };
                request.Headers.Add("X-Client-Key", "YOUR_CLIENT_KEY");
                using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (attempt < RetryDelays.Length && !token.IsCancellationRequested)
            {
                App.LogLine($"上报事件失败（第 {attempt + 1} 次）：{ex.Message}");
                // If the token is cancelled during this wait, the cancellation exception leaves
                // the method instead of returning false.
                await Task.Delay(RetryDelays[attempt], token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Reached after the last retry, or as soon as the token is cancelled.
                App.LogLine($"上报事件放弃：{ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// 上报一次性指标。
    /// </summary>
    public async Task<bool> SendMetricAsync(string deviceId, string kind, int? durationSeconds,
        string? serverId = null, CancellationToken token = default)
    {
        try
        {
            // Unlike events, metrics carry the client version and OS version string, and are sent
            // once without retry.
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/metrics")
            {
                Content = JsonContent.Create(new
                {
                    deviceId,
                    kind,
                    durationSeconds,
                    serverId,
                    appVersion = AppInfo.ClientVersion,
                    os = Environment.OSVersion.VersionString,
                }, options: Json),
            };
            request.Headers.Add("X-Client-Key", "YOUR_CLIENT_KEY");
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            App.LogLine($"上报指标 {kind} 失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Both retry loops use these waits, and the array length sets the retry count: 1 + 4 + 10 = 15
    /// seconds of waiting, plus up to four 20-second timeouts.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(10) };

    private async Task<FetchResult<T>> SendAsync<T>(string relativeUrl, string? etag, CancellationToken token)
        where T : class
    {
        // Trace: attempts 0, 1 and 2 fail and wait 1, 4 and 10 seconds; attempt 3 fails the filter
        // (3 < 3 is false) and falls to the give-up branch.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
                if (!string.IsNullOrWhiteSpace(etag))
                {
                    // The ETag is wrapped in quotes as an entity tag; TryAddWithoutValidation adds
                    // it without header-format parsing.
                    request.Headers.TryAddWithoutValidation("If-None-Match", "\"" + etag + "\"");
                }

                using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
                // A 304 returns Unchanged, which carries no value, so callers keep whatever copy
                // matched the ETag.
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    return FetchResult<T>.Unchanged();
                }

                // Any non-2xx status throws into the retry filter, so 4xx and 5xx responses are
                // retried like network errors.
                response.EnsureSuccessStatusCode();
                var value = await response.Content.ReadFromJsonAsync<T>(Json, token).ConfigureAwait(false);
                // A body that deserializes to null, such as the JSON literal null, gives Error
                // without a retry.
                return value == null ? FetchResult<T>.Error() : FetchResult<T>.Ok(value);
            }
            catch (Exception ex) when (attempt < RetryDelays.Length && !token.IsCancellationRequested)
            {
                // 网络抖动是常态，退避后重试。
                App.LogLine($"请求 {relativeUrl} 失败（第 {attempt + 1} 次）：{ex.Message}");
                // This wait uses the token, so a cancellation here propagates out of SendAsync
                // rather than becoming Error.
                await Task.Delay(RetryDelays[attempt], token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.LogLine($"请求 {relativeUrl} 放弃：{ex.Message}");
                return FetchResult<T>.Error();
            }
        }
    }

    /// <summary>下载服务器图标原始字节（无图标时返回 null）。</summary>
    public async Task<byte[]?> GetIconAsync(string serverId, CancellationToken token = default)
    {
        try
        {
            using var response = await _http.GetAsync($"api/v1/icon/{Uri.EscapeDataString(serverId)}", token).ConfigureAwait(false);
            // Only a 404 means "no icon" without a log line; other failures are logged and also
            // return null, so callers receive the same null either way.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null; // 该服务器确实没有图标
            }
            response.EnsureSuccessStatusCode();
            return await NetCompat.ReadAsByteArrayAsync(response.Content, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // 图标失败不影响主流程。
            App.LogLine($"请求图标 {serverId} 失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>热度榜（服务器维护的版本热度）。</summary>
    public Task<FetchResult<List<HeatScoreDto>>> GetHeatRankingAsync(int limit = 100, CancellationToken token = default)
        => SendAsync<List<HeatScoreDto>>($"api/v1/heat?limit={NetCompat.Clamp(limit, 1, 500)}", etag: null, token);

    /// <summary>活跃推荐位。</summary>
    public Task<FetchResult<BoostListDto>> GetBoostsAsync(CancellationToken token = default)
        => SendAsync<BoostListDto>("api/v1/boosts", etag: null, token);

    /// <summary>热度榜分数（{id, score}）。</summary>
    public sealed record HeatScoreDto(string Id, double Score);

    /// <summary>推荐位。</summary>
    public sealed record BoostDto(string ServerId, string Kind, int Rank, DateTimeOffset Until,
        DateTimeOffset? LastRefreshedAt, double HeatBonus = 0);

    /// <summary>推荐位列表响应。</summary>
    public sealed record BoostListDto(int Code, List<BoostDto> Data);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, both for outgoing
    /// bodies and for decoded responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
