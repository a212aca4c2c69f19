/*
 * Keeps ad items fetched from an HTTP endpoint, the user's hidden campaigns and queued ad events
 * in memory, each mirrored to its own JSON file in the app settings directory. The constructor
 * reloads all three files, and readers see cached items minus campaigns hidden until a later time.
 * RefreshAsync replaces the cache under one semaphore, and each Report appends a signed event to
 * the queue and starts a flush. FlushQueueAsync sends queued events one by one under a second
 * semaphore. The _fileGate lock guards the shared lists across these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.App.Services;
using LanraLix.Core.Compat;

namespace LanraLix.App.Ads;

/// <summary>广告投放客户端：拉取、本地缓存、上报（队列重试）、隐藏。</summary>
public sealed class AdService
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(8);
    private static readonly TimeSpan HideLifetime = TimeSpan.FromDays(7);
    private static readonly string[] Slots = ["home_hot_top", "list_after_4", "list_after_20", "list_after_40", "detail_bottom"];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _cachePath;
    private readonly string _hiddenPath;
    private readonly string _queuePath;
    private readonly object _fileGate = new();
    private AdCache _cache = new();
    private List<HiddenAd> _hidden = [];
    private List<QueuedAdEvent> _queue = [];
    private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;
    private readonly string _deviceId;
    /// <summary>
    /// Serializes RefreshAsync calls, so two refreshes never overlap or both update _lastAttempt;
    /// _flushGate does the same for flushes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    public AdService(string? deviceId = null, string? endpoint = null)
    {
        var dir = AppSettings.Directory;
        Directory.CreateDirectory(dir);
        _cachePath = Path.Combine(dir, "ads-cache.json");
        _hiddenPath = Path.Combine(dir, "ads-hidden.json");
        _queuePath = Path.Combine(dir, "ads-queue.json");
        // A null or blank id becomes "unknown", and that value goes into every event and its
        // signature.
        _deviceId = string.IsNullOrWhiteSpace(deviceId) ? "unknown" : deviceId;
        // The endpoint's trailing slashes are trimmed and exactly one is added back, so relative
        // paths such as "api/v1/ads" resolve under the base path instead of replacing its last
        // segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri((endpoint ?? "http://203.0.113.10/mcsl-server").TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(3),
        }; // 广告服务器地址 + 请求头
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LanraLixLauncher/0.2");
        _http.DefaultRequestHeaders.Add("X-Client-Key", "YOUR_CLIENT_KEY");
        // Runs in the constructor before the instance is shared, which is why the loads take no
        // lock.
        LoadLocal();
    }

    /// <summary>当前可展示候选（缓存命中 + 未被隐藏），按投放顺序。</summary>
    public IReadOnlyList<AdItem> Items
    {
        get
        {
            lock (_fileGate)
            {
                // A hide record stops filtering as soon as its Until time passes, even before
                // LoadLocal removes it; the caller gets a new list, not the live cache.
                var now = DateTimeOffset.Now;
                return _cache.Items
                    .Where(item => !_hidden.Any(h => h.CampaignId == item.CampaignId && h.Until > now))
                    .ToList();
            }
        }
    }

    /// <summary>缓存是否充足（8 分钟内）。</summary>
    public bool HasFreshCache => DateTimeOffset.Now - _cache.FetchedAt < CacheLifetime && _cache.Items.Count > 0;

    /// <summary>取一个槽位的前 count 条可用广告。</summary>
    public IReadOnlyList<AdItem> ForSlot(string slot, int count = 1) =>
        Items.Where(i => string.Equals(i.Slot, slot, StringComparison.OrdinalIgnoreCase)).Take(count).ToList();

    /// <summary>拉取广告。force=true 强制刷新；否则 TTL 内直接跳过。</summary>
    public async Task<bool> RefreshAsync(bool force = false, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // When not forced, a fresh, non-empty cache skips the request. An empty cache always
            // counts as stale.
            if (!force && HasFreshCache) { return false; }
            // _lastAttempt is set before the request, so failed attempts also hold off unforced
            // retries for one minute.
            if (!force && DateTimeOffset.Now - _lastAttempt < TimeSpan.FromMinutes(1)) { return false; }
            _lastAttempt = DateTimeOffset.Now;

            // The slot names are joined with commas and then escaped as one query value, so the
            // commas are sent as %2C.
            var url = $"api/v1/ads?slots={Uri.EscapeDataString(string.Join(",", Slots))}&limit=1";
            using var response = await _http.GetAsync(url, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) { return false; }
            using var doc = JsonDocument.Parse(await NetCompat.ReadAsStringAsync(response.Content, token).ConfigureAwait(false));
            // If "data" is missing or not an array, the method returns false and the old cache
            // stays in place.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) { return false; }
            var items = JsonSerializer.Deserialize<List<AdItem>>(data, Json) ?? [];
            lock (_fileGate)
            {
                // A successful response with an empty array still replaces the cache, leaving
                // HasFreshCache false.
                _cache = new AdCache { FetchedAt = DateTimeOffset.Now, Items = items };
            }
            SaveFile(_cachePath, _cache);
            return true;
        }
        catch (Exception ex)
        {
            // A timeout after the 3-second limit, a parse error or cancellation all end up here,
            // and the cached items stay in use.
            App.LogLine($"拉取广告失败（用缓存降级）：{ex.Message}");
            return false;
        }
        finally { _gate.Release(); }
    }

    /// <summary>用户隐藏某条广告：本地 7 天不再展示 + 服务端上报一次事件。</summary>
    public void Hide(AdItem item)
    {
        lock (_fileGate)
        {
            // Removing before adding keeps at most one record per campaign, so hiding again
            // restarts the 7-day window from now.
            _hidden.RemoveAll(h => h.CampaignId == item.CampaignId);
            _hidden.Add(new HiddenAd { CampaignId = item.CampaignId, Until = DateTimeOffset.Now.Add(HideLifetime) });
        }
        SaveFile(_hiddenPath, _hidden);
        Report(item, "hide");
    }

    /// <summary>入队一条曝光/点击上报，后台尝试立即发送（失败由下次 FlushQueue 重试）。</summary>
    public void Report(AdItem item, string eventType)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Guid.NewGuid().ToString("N");
        var ev = new QueuedAdEvent
        {
            AdId = item.AdId,
            CampaignId = item.CampaignId,
            Slot = item.Slot,
            EventType = eventType,
            DeviceId = _deviceId,
            SessionId = SessionId,
            Timestamp = timestamp,
            Nonce = nonce,
            Sign = Sign(item.CampaignId, item.Slot, eventType, timestamp, nonce),
        };
        // The queue is written to disk before any send is tried, so the event survives a restart
        // if the flush fails.
        lock (_fileGate) { _queue.Add(ev); SaveFile(_queuePath, _queue); }
        // Not awaited. A failed send stays queued for the next flush.
        _ = FlushQueueAsync();
    }

    public async Task FlushQueueAsync(CancellationToken token = default)
    {
        // One flush at a time: a flush started while another is sending waits for it, so no
        // event is sent twice.
        await _flushGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            List<QueuedAdEvent> snapshot;
            lock (_fileGate) { snapshot = [.. _queue]; }
            if (snapshot.Count == 0) { return; }
            var remaining = new List<QueuedAdEvent>();
            foreach (var item in snapshot)
            {
                // After cancellation, the items that were not sent are kept rather than dropped.
                if (token.IsCancellationRequested) { remaining.Add(item); continue; }
                try
                {
                    using var content = new StringContent(JsonSerializer.Serialize(item, Json), Encoding.UTF8, "application/json");
                    using var response = await _http.PostAsync("api/v1/ads/event", content, token).ConfigureAwait(false);
                    // A success removes the event. Any status of 500 or above keeps it, so a 503
                    // is retried. Any other failure, such as 404, drops it.
                    if (!response.IsSuccessStatusCode && (int)response.StatusCode >= 500)
                    {
                        remaining.Add(item); // 服务端暂时异常：保留重试；4xx 视为坏事件不再重试
                    }
                }
                catch (Exception)
                {
                    remaining.Add(item); // 网络异常：保留
                }
            }
            // Events reported while this flush was sending are not in the snapshot and stay queued.
            // Written under the gate, so that a Report meanwhile can't leave an older queue in the file.
            lock (_fileGate) { _queue = remaining.Concat(_queue.Where(e => !snapshot.Contains(e))).ToList(); SaveFile(_queuePath, _queue); }
        }
        finally { _flushGate.Release(); }
    }

    /// <summary>与服务端约定：HMAC-SHA256(key, "campaignId|slot|eventType|deviceId|timestamp|nonce")。</summary>
    private string Sign(long campaignId, string slot, string eventType, long timestamp, string nonce)
    {
        // For campaign 42, slot "detail_bottom" and event "click", the signed text starts
        // "42|detail_bottom|click|" and then adds the device id, timestamp and nonce. The text is
        // signed with HMAC-SHA256 using ClientKey as the key.
        var raw = $"{campaignId}|{slot}|{eventType}|{_deviceId}|{timestamp}|{nonce}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ClientKey));
        return NetCompat.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(raw)), true);
    }

    private const string ClientKey = "YOUR_CLIENT_KEY";

    private void LoadLocal()
    {
        _cache = LoadFile<AdCache>(_cachePath) ?? new AdCache();
        _hidden = LoadFile<List<HiddenAd>>(_hiddenPath) ?? [];
        _queue = LoadFile<List<QueuedAdEvent>>(_queuePath) ?? [];
        // Expired records are removed only in memory; the file is rewritten on the next Hide.
        _hidden.RemoveAll(h => h.Until <= DateTimeOffset.Now); // 清理过期的隐藏记录
    }

    private static T? LoadFile<T>(string path)
    {
        // A missing file gives default (null for these types), and LoadLocal turns that into an
        // empty value. A file that cannot be read or parsed is logged and treated the same way.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default; }
        catch (Exception ex) { App.LogLine($"读取 {Path.GetFileName(path)} 失败：{ex.Message}"); return default; }
    }

    private static void SaveFile<T>(string path, T value)
    {
        // Writes UTF-8 without a byte-order mark. A failed write is only logged, so memory and
        // disk can differ until the next successful save.
        try { File.WriteAllText(path, JsonSerializer.Serialize(value, Json), new UTF8Encoding(false)); }
        catch (Exception ex) { App.LogLine($"写入 {Path.GetFileName(path)} 失败：{ex.Message}"); }
    }
}
