/*
 * Keeps a local server catalog in step with a remote service and pulls side data along with it.
 * CheckAsync asks for a manifest using the stored ETag and stops when nothing changed. Otherwise
 * it either downloads the full catalog or merges a change list onto the entries loaded from the
 * store, then saves through the store and raises UpdateReady. Tips and the heat ranking are
 * re-fetched after every check that gets past the connection stage. Boosts and the ranking live
 * only in memory and are replaced whole, while tips are written to a file beside the store's
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;
using LanraLix.Core.Models;

namespace LanraLix.App.Services;

/// <summary>远程目录服务：增量拉取 + 合并落盘。</summary>
public sealed class RemoteCatalogService
{
    private readonly CatalogStore _store;
    private readonly CatalogApiClient _api;
    /// <summary>
    /// Serializes CheckAsync only, so two overlapping checks cannot both read the same revision and
    /// save; the Refresh methods and the reporting calls run outside it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RemoteCatalogService(CatalogStore store, CatalogApiClient? api = null)
    {
        _store = store;
        // Falls back to a default client when none is injected.
        _api = api ?? new CatalogApiClient();
    }

    /// <summary>
    /// 判断一条被上游移除的服务器是否应当保留：返回 true 则交由本地目录保留。
    /// 为空或返回 false 时直接丢弃。
    /// </summary>
    public Func<string, bool>? ShouldRetainRemoved { get; set; }

    /// <summary>发现并已应用新内容后触发。</summary>
    public event Action<CatalogUpdate>? UpdateReady;
    /// <summary>成功刷新提示文案列表后触发。</summary>
    public event Action? TipsUpdated;
    /// <summary>最近一次检查结果的文字描述。</summary>
    public string LastCheckMessage { get; private set; } = "尚未检查";

    /// <summary>当前的热度榜单，由服务端下发。尚未能取到时为空。</summary>
    public IReadOnlyList<CatalogApiClient.HeatScoreDto> HeatRanking { get; private set; } =
        Array.Empty<CatalogApiClient.HeatScoreDto>();

    /// <summary>
    /// 当下生效的排序加成（<c>serverId</c> 为 key），只含还没到
    /// <c>until</c> 的条目。尚未取到时这里是空表。
    /// </summary>
    public IReadOnlyDictionary<string, CatalogApiClient.BoostDto> Boosts { get; private set; } =
        new Dictionary<string, CatalogApiClient.BoostDto>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 拉取当下生效的加成列表（覆盖 <see cref="Boosts"/>）。服务端不可达
    /// 或没有返回数据时静默返回 false、保留上一次的结果。
    /// </summary>
    public async Task<bool> RefreshBoostsAsync(CancellationToken token = default)
    {
        try
        {
            var result = await _api.GetBoostsAsync(token).ConfigureAwait(false);
            // A missing data list counts the same as a failed call, so the previous Boosts stay in
            // place.
            if (result.Failed || result.Value?.Data is not { } list)
                return false;

            var map = new Dictionary<string, CatalogApiClient.BoostDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in list)
            {
                // Expiry is checked only here, at fetch time. A boost whose Until passes later
                // stays in the map until the next refresh.
                if (b.Until > DateTimeOffset.Now)
                    map[b.ServerId] = b;
            }
            // The map is built aside and swapped in whole, so readers see either the old table or
            // the new one, never a half-filled one.
            Boosts = map;
            return true;
        }
        catch (Exception ex)
        {
            App.LogLine("拉取排序加成失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 拉取最新的服务端榜单（覆盖 <see cref="HeatRanking"/>）。服务端不可达
    /// 时静默返回 false、保留上一次的结果。
    /// </summary>
    public async Task<bool> RefreshHeatAsync(int limit = 100, CancellationToken token = default)
    {
        try
        {
            var result = await _api.GetHeatRankingAsync(limit, token).ConfigureAwait(false);
            // On failure or a null list the old ranking is kept rather than cleared.
            if (result.Failed || result.Value is null)
                return false;
            HeatRanking = result.Value;
            return true;
        }
        catch (Exception ex)
        {
            App.LogLine("拉取热度榜单失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>本地目录的 revision；0 表示从未同步过。</summary>
    public int Revision => _store.Revision;
    /// <summary>最近一次成功写入目录的时间。</summary>
    public DateTimeOffset? LastUpdatedAt => _store.LastUpdatedAt;
    /// <summary>最近一次开始检查更新的时间。</summary>
    public DateTimeOffset? LastCheckAt { get; private set; }
    /// <summary>服务端地址。</summary>
    public string Endpoint => _api.Endpoint;
    /// <summary>是否已经有可用的本地缓存。</summary>
    public bool HasCache => _store.HasCache;
    /// <summary>上报接口用的设备 ID。</summary>
    public string DeviceId => _store.DeviceId;

    /// <summary>
    /// 检查并应用服务端的目录更新。
    /// 流程：问元数据 → 没变则结束 → 变了就拉差量合并（差量不可用时退回全量）后写入。
    /// </summary>
    public async Task<bool> CheckAsync(bool force = false, CancellationToken token = default)
    {
        // The wait happens before the try, so a cancellation while waiting throws without reaching
        // the finally that would release a gate never taken.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            LastCheckAt = DateTimeOffset.Now;

            // With force, the stored ETag is not passed along.
            var manifestResult = await _api.GetManifestAsync(force ? null : _store.Etag, token).ConfigureAwait(false);
            if (manifestResult.Failed)
            {
                // Failure returns before the tips and ranking refresh, and the wording depends on
                // whether a cache exists.
                LastCheckMessage = _store.HasCache
                    ? $"无法连接服务端，继续使用本地缓存（revision {_store.Revision}）"
                    : "无法连接服务端，且本地没有缓存数据";
                return false;
            }

            if (manifestResult.NotModified || manifestResult.Value is null)
            {
                LastCheckMessage = $"无更新（revision {_store.Revision}）";
                await RefreshAuxiliaryAsync(token).ConfigureAwait(false);
                return false;
            }

            var manifest = manifestResult.Value;
            // Second guard for servers that answer without NotModified. For example, with store
            // revision 12 and manifest revision 12, nothing happens unless force is set.
            if (!force && manifest.Revision <= _store.Revision)
            {
                LastCheckMessage = $"无更新（revision {_store.Revision}）";
                await RefreshAuxiliaryAsync(token).ConfigureAwait(false);
                return false;
            }

            // Captured before any save so UpdateReady can report the old-to-new range.
            var fromRevision = _store.Revision;
            var current = _store.LoadEntries().ToList();

            int added = 0;
            int removed = 0;
            // A revision of 0 (never synced) or an empty local list leaves nothing to apply a diff
            // to.
            if (fromRevision <= 0 || current.Count == 0)
            {
                // 没有本地增量基础，直接拉全量。
                var full = await _api.GetFullCatalogAsync(null, token).ConfigureAwait(false);
                if (full.Value is not { } fullDocument)
                {
                    LastCheckMessage = "拉取全量目录失败（服务端无响应）";
                    return false;
                }
                // After a full load every server counts as added and removed stays 0, so the
                // message reads like "+N / -0".
                added = fullDocument.Servers.Count;
                _store.Save(fullDocument);
            }
            else
            {
                var changesResult = await _api.GetChangesAsync(fromRevision, token).ConfigureAwait(false);
                // A failed change request (null value) and a truncated chain both fall back to the
                // full catalog.
                if (changesResult.Value is null || changesResult.Value.Truncated)
                {
                    // 差量链已断，退化为全量。
                    var full = await _api.GetFullCatalogAsync(null, token).ConfigureAwait(false);
                    if (full.Value is not { } fullDocument)
                    {
                        LastCheckMessage = "拉取全量目录失败（服务端无响应）";
                        return false;
                    }
                    added = fullDocument.Servers.Count;
                    _store.Save(fullDocument);
                }
                else
                {
                    var changes = changesResult.Value;
                    // Keys compare case-insensitively, so ids differing only in case are one
                    // entry.
                    var merged = current.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
                    foreach (var upsert in changes.Upserts)
                    {
                        // Both branches store the upsert, but only ids not already present raise
                        // added; updated entries are not counted.
                        if (merged.ContainsKey(upsert.Id))
                            merged[upsert.Id] = upsert;
                        else
                        {
                            merged[upsert.Id] = upsert;
                            added++;
                        }
                    }
                    foreach (var removal in changes.Removals)
                    {
                        // Removals naming ids that are not in the merged set are skipped and not
                        // counted.
                        if (!NetCompat.Remove(merged, removal, out var orphan))
                            continue;

                        removed++;
                        // 有判定且判定保留时交由本地目录保留，否则直接丢弃。
                        var retain = ShouldRetainRemoved;
                        // The callback alone decides retention, so the store is handed a predicate
                        // that accepts everything. Without a callback the entry is simply dropped.
                        if (retain is not null && retain(removal) && orphan is not null)
                            _store.RetainRemoved(new[] { orphan }, _ => true);
                    }

                    // The saved revision is the change list's ToRevision, while the ETag and
                    // timestamp come from the manifest.
                    _store.Save(new CatalogDocumentDto(
                        changes.ToRevision,
                        manifest.Etag,
                        manifest.UpdatedAt,
                        merged.Values.ToList()));
                }
            }

            // Read after Save so the message reflects what the store now holds.
            LastCheckMessage = $"已更新到 revision {_store.Revision}（+{added} / -{removed}）";
            UpdateReady?.Invoke(new CatalogUpdate(fromRevision, _store.Revision, added, removed, manifest.Note));
            await RefreshAuxiliaryAsync(token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into a failure message.
            throw;
        }
        catch (Exception ex)
        {
            LastCheckMessage = "检查更新失败：" + ex.Message;
            App.LogLine($"检查目录更新失败：{ex}");
            return false;
        }
        finally
        {
            // Runs on every path once the gate was acquired, including rethrown cancellation.
            _gate.Release();
        }
    }

    /// <summary>
    /// 顺带刷新不随目录走的两份东西：提示文案与热度榜单。两者都没有版本号，
    /// 只能直接重拉；目录本身 revision 不变时这两样也照样刷新。
    /// </summary>
    private async Task RefreshAuxiliaryAsync(CancellationToken token)
    {
        // Sequential; each call swallows its own errors, so the ranking still refreshes when tips
        // fail.
        await RefreshTipsAsync(token).ConfigureAwait(false);
        await RefreshHeatAsync(limit: 100, token).ConfigureAwait(false);
    }

    /// <summary>
    /// 拉取服务端最新的提示文案，写入目录元数据旁的 <c>tips.json</c>。
    /// 返回是否确实换到了一份不空的内容。
    /// </summary>
    public async Task<bool> RefreshTipsAsync(CancellationToken token = default)
    {
        try
        {
            var fetched = await _api.GetTipsAsync(token).ConfigureAwait(false);
            // Blank entries are dropped first, so a list of only blanks counts as no content and
            // the file is left untouched.
            var tips = fetched.Value?.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            if (fetched.Failed || tips is null || tips.Count == 0)
                return false;

            var directory = System.IO.Path.GetDirectoryName(_store.MetaPath)!;
            System.IO.Directory.CreateDirectory(directory);
            var path = System.IO.Path.Combine(directory, "tips.json");
            // Writing to a temporary file and then moving it means tips.json is only ever replaced
            // by a fully written file.
            var temporary = path + ".tmp";
            await NetCompat.WriteAllTextAsync(
                temporary,
                System.Text.Json.JsonSerializer.Serialize(tips),
                token).ConfigureAwait(false);
            NetCompat.MoveFile(temporary, path, overwrite: true);
            // Fires only after the move has succeeded.
            TipsUpdated?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            App.LogLine("拉取提示文案失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>查询一组服务器 ID 的在线状态。</summary>
    public Task<IReadOnlyList<CatalogStatusDto>?> GetStatusesAsync(
        IEnumerable<string> ids, CancellationToken token = default)
        => _api.GetStatusesAsync(ids, token);

    /// <summary>上报一项聚合指标；失败时由调用方自行决定是否重试。</summary>
    public Task<bool> ReportMetricAsync(string kind, int? durationSeconds = null, string? serverId = null, CancellationToken token = default)
        => _api.SendMetricAsync(_store.DeviceId, kind, durationSeconds, serverId, token);

    /// <summary>
    /// 上报一条按服务器计的事件（见 <see cref="CatalogApiClient.SendEventAsync"/>）。
    /// 失败只记日志，不向上抛出。
    /// </summary>
    public async Task ReportEventAsync(string kind, string serverId)
    {
        try
        {
            // No cancellation token is passed, so this call cannot be cancelled by the caller.
            await _api.SendEventAsync(_store.DeviceId, kind, serverId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.LogLine($"上报 {kind} 事件失败：{ex.Message}");
        }
    }

    /// <summary>登记一台由用户自行收录的服务器。</summary>
    public Task<(bool Ok, string Message)> SubmitServerAsync(string mode, string threadUrl, ServerEntry entry)
        => _api.SubmitServerAsync(mode, threadUrl, entry, _store.DeviceId);
}
