/*
 * Keeps a list of timestamped launch and view events for each server and rewrites heat.json after
 * each new event. Score sums each event's weight, halved for every 30 days of age, plus a fixed
 * favourite bonus. Ranking scores every server that has events and returns the highest. All access
 * to the lists goes through _gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LanraLix.Core.Compat;

namespace LanraLix.App.Services;

/// <summary>
/// 本机热度 = 启动/查看事件按 30 天半衰期指数衰减后的累加 + 收藏加成。
///
/// 热度纯粹在本机计算，落盘为 AppSettings.Directory 下的 heat.json，
/// 只记服务器 ID、事件类型、时间戳。
/// </summary>
public sealed class HeatService
{
    /// <summary>
    /// For scale, ten fresh launches (1.0) still fall below the favourite bonus of 2.
    /// </summary>
    private const double LaunchWeight = 0.1;
    private const double ViewWeight = 0.05;
    private const double FavoriteWeight = 2;
    private const double HalfLifeDays = 30;
    private const int MaxEventsPerServer = 200;

    public static HeatService Current { get; } = new();

    private static string FilePath => Path.Combine(AppSettings.Directory, "heat.json");

    /// <summary>服务器 Id → 最近事件列表（每服务器最多保留 200 条）。</summary>
    private readonly Dictionary<string, List<HeatEvent>> _events = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    private HeatService()
    {
        Load();
    }

    public void RecordLaunch(string serverId) => Record(serverId, "launch");
    public void RecordView(string serverId) => Record(serverId, "view");

    /// <summary>计算某服当前热度。</summary>
    public double Score(string serverId, bool isFavorite)
    {
        double favoriteBonus = isFavorite ? FavoriteWeight : 0;
        lock (_gate)
        {
            if (!_events.TryGetValue(serverId, out var list))
            {
                return favoriteBonus;
            }
            double sum = favoriteBonus;
            var now = DateTimeOffset.Now;
            foreach (var ev in list)
            {
                var weight = ev.Type == "launch" ? LaunchWeight : ViewWeight;
                // Events dated in the future count as age 0, and any type other than "launch" is
                // weighted as a view. For example, a launch 30 days old adds 0.1 × 0.5 = 0.05, and
                // one 60 days old adds 0.025.
                var ageDays = Math.Max(0, (now - ev.Time).TotalDays);
                // 指数衰减：半衰期 30 天
                sum += weight * Math.Pow(0.5, ageDays / HalfLifeDays);
            }
            return sum;
        }
    }

    /// <summary>取热度前 N 的服务器 ID，供过滤器和主列表排序。</summary>
    public IReadOnlyList<(string ServerId, double Score)> Ranking(IReadOnlyCollection<string> favoriteIds, int top = 50)
    {
        var favorites = favoriteIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            // Score takes _gate again on the same thread, which Monitor allows. A favourite with
            // no recorded events never appears here, because only keys of _events are ranked.
            return _events.Keys
                .Select(id => (id, Score(id, favorites.Contains(id))))
                .Where(x => x.Item2 > 0)
                .OrderByDescending(x => x.Item2)
                .Take(top)
                .ToList();
        }
    }

    private void Record(string serverId, string type)
    {
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return;
        }
        lock (_gate)
        {
            if (!_events.TryGetValue(serverId, out var list))
            {
                list = new List<HeatEvent>();
                _events[serverId] = list;
            }
            list.Add(new HeatEvent(type, DateTimeOffset.Now));
            if (list.Count > MaxEventsPerServer)
            {
                // Drops the oldest events from the front of the list, keeping the newest 200.
                list.RemoveRange(0, list.Count - MaxEventsPerServer);
            }
        }
        // Save writes under the lock, so every recorded event rewrites the whole file, newest
        // last.
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            // Lists are taken as stored, so a list longer than 200 is trimmed only on the next
            // Record for that server.
            var data = JsonSerializer.Deserialize<Dictionary<string, List<HeatEvent>>>(
                File.ReadAllText(FilePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (data is null)
            {
                return;
            }
            foreach (var (id, list) in data)
            {
                // Copying into _events applies its case-insensitive comparer, so stored ids that
                // differ only in case collapse into the last one read.
                _events[id] = list;
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure is only logged, and the service starts with no history.
            App.LogLine("热度数据读取失败：" + ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(AppSettings.Directory);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_events, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch (Exception ex)
        {
            App.LogLine("热度数据保存失败：" + ex.Message);
        }
    }

    private sealed record HeatEvent(string Type, DateTimeOffset Time);
}
