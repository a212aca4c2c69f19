/*
 * Holds the latest LocalLatencyEntry for each server id in a case-insensitive map. The map is
 * loaded from a JSON file once in the constructor and rewritten in full after every Set. Every
 * access to the map takes _gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanraLix.App.Services;

/// <summary>
/// 单次本机测速结果。
/// </summary>
public sealed record LocalLatencyEntry(
    string ServerId,
    string Level,
    long? Milliseconds,
    string ServerLevel,
    DateTimeOffset MeasuredAt);

/// <summary>
/// 本机测速缓存，默认落在 AppSettings.Directory 下的 <c>latency.json</c>。
///
/// <para>这里只负责存取。</para>
/// </summary>
public sealed class LocalLatencyCache
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, LocalLatencyEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="path">缓存文件路径；为空时用默认位置。</param>
    public LocalLatencyCache(string? path = null)
    {
        _path = path ?? Path.Combine(AppSettings.Directory, "latency.json");
        Load();
    }

    public LocalLatencyEntry? Get(string serverId)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(serverId, out var entry) ? entry : null;
        }
    }

    public void Set(LocalLatencyEntry entry)
    {
        lock (_gate)
        {
            // A newer entry for the same id, in any letter case, replaces the older one.
            _entries[entry.ServerId] = entry;
        }
        Save();
    }

    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }
            var map = JsonSerializer.Deserialize<Dictionary<string, LocalLatencyEntry>>(File.ReadAllText(_path), Json);
            if (map is null)
            {
                return;
            }
            lock (_gate)
            {
                foreach (var pair in map)
                {
                    // Entries are keyed by their JSON key rather than by their ServerId, and blank
                    // keys are skipped.
                    if (!string.IsNullOrWhiteSpace(pair.Key))
                    {
                        _entries[pair.Key] = pair.Value;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On a read or parse failure the cache starts empty, and the file stays as it is until
            // the next Set rewrites it.
            App.LogLine("读取本机测速缓存失败：" + ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            lock (_gate)
            {
                // Written under the lock, so that concurrent Sets write one after another and the
                // newest entries land last.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_entries, Json));
            }
        }
        catch (Exception ex)
        {
            App.LogLine("写入本机测速缓存失败：" + ex.Message);
        }
    }
}
