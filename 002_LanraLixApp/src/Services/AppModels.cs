/*
 * Keeps per-user launcher data as indented JSON files under AppSettings.Directory. LocalSkinStore
 * maps an account to a skin PNG path. It loads its map lazily, once, into a static field and
 * rewrites the whole file on each Set. LocalStore holds favorites, a preferred route per server
 * and a newest-first launch history. Its Load reads the three files independently, and every
 * mutating method ends in Save, which rewrites all three. Read and write failures are swallowed,
 * so a damaged or unwritable file gives empty data instead of an exception.
 */
using System.IO;
using System.Text.Json;
using LanraLix.Core.Compat;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Services;

/// <summary>
/// 本地皮肤覆盖存储：允许用户为任意账户绑定磁盘上的皮肤 PNG。
/// 映射键为小写 "kind:name"。
/// </summary>
internal static class LocalSkinStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Cached map shared by every call; it stays null until the first Load, after which the file is
    /// not read again in this process.
    /// </summary>
    private static Dictionary<string, string>? _map;

    private static string FilePath => Path.Combine(AppSettings.Directory, "local-skins.json");

    public static string? Get(AccountProfile? account)
    {
        // Returns null for a null account, a missing entry, a blank path or a path whose file no
        // longer exists; such a stale entry stays in the map.
        if (account is null) return null;
        if (!Load().TryGetValue(KeyOf(account), out var path)) return null;
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;
    }

    public static void Set(AccountProfile account, string? path)
    {
        var map = Load();
        // A blank or null path removes the binding instead of storing an empty value.
        if (string.IsNullOrWhiteSpace(path)) map.Remove(KeyOf(account));
        else map[KeyOf(account)] = path;

        // The whole map is rewritten; if that fails, the in-memory change still holds for this
        // session and only a log line records it.
        try
        {
            Directory.CreateDirectory(AppSettings.Directory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map, Options));
        }
        catch (Exception ex)
        {
            App.LogLine($"保存本地皮肤设置失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Lowercased so lookups ignore case, e.g. kind Offline and name Steve both become
    /// offline:steve.
    /// </summary>
    private static string KeyOf(AccountProfile account) => $"{account.Kind}:{account.Name}".ToLowerInvariant();

    private static Dictionary<string, string> Load()
    {
        if (_map is not null) return _map;
        try
        {
            // A missing file and a JSON null both give an empty map.
            _map = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch
        {
            // An unreadable or malformed file falls back to an empty map, which the next Set then
            // writes over the old file.
            _map = new();
        }
        return _map;
    }
}

/// <summary>一条启动历史记录。</summary>
public sealed class HistoryRecord
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public DateTimeOffset Time { get; set; }
}

/// <summary>
/// 本地收藏、首选线路与启动历史。启动历史只存最近 50 条。
/// </summary>
public sealed class LocalStore
{
    /// <summary>
    /// Case-insensitive, so ids that differ only in case count as one favorite.
    /// </summary>
    private readonly HashSet<string> _favorites = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _preferredRoutes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Newest first, capped at 50 entries by AddHistory.
    /// </summary>
    private readonly List<HistoryRecord> _history = new();

    public IReadOnlyCollection<string> Favorites => _favorites;
    public IReadOnlyList<HistoryRecord> History => _history;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string FavoritesPath => Path.Combine(AppSettings.Directory, "favorites.json");
    private static string HistoryPath => Path.Combine(AppSettings.Directory, "history.json");
    private static string RoutesPath => Path.Combine(AppSettings.Directory, "routes.json");

    public static LocalStore Load()
    {
        var store = new LocalStore();
        // Each file has its own try, so a corrupt file does not stop the others from loading
        // (and from being kept by the next Save).
        try
        {
            // Ids go through the case-insensitive set, so duplicates in the file collapse into
            // one.
            if (File.Exists(FavoritesPath))
                foreach (var id in JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FavoritesPath), Options)
                                   ?? new List<string>())
                    store._favorites.Add(id);
        }
        catch
        {
            // 本地缓存损坏不应阻断启动
        }
        try
        {
            if (File.Exists(HistoryPath))
                store._history.AddRange(JsonSerializer.Deserialize<List<HistoryRecord>>(
                                             File.ReadAllText(HistoryPath), Options) ?? new List<HistoryRecord>());
        }
        catch
        {
        }
        try
        {
            // Assigning through the indexer lets a later key that differs only in case overwrite
            // an earlier one instead of throwing.
            if (File.Exists(RoutesPath))
                foreach (var (id, endpoint) in JsonSerializer.Deserialize<Dictionary<string, string>>(
                                                File.ReadAllText(RoutesPath), Options) ?? new())
                    store._preferredRoutes[id] = endpoint;
        }
        catch
        {
        }
        return store;
    }

    public bool IsFavorite(string id) => _favorites.Contains(id);

    public string? GetPreferredRoute(string serverId)
        => _preferredRoutes.TryGetValue(serverId, out var endpoint) ? endpoint : null;

    public void SetPreferredRoute(string serverId, string? endpoint)
    {
        // A blank endpoint clears the preference, so GetPreferredRoute returns null again.
        if (string.IsNullOrWhiteSpace(endpoint))
            _preferredRoutes.Remove(serverId);
        else
            _preferredRoutes[serverId] = endpoint;
        Save();
    }

    /// <returns>切换后是否为收藏状态。</returns>
    public bool ToggleFavorite(string id)
    {
        // Add returns false when the id is already present, which turns the call into a removal;
        // the result is true only if the id is now a favorite.
        var added = _favorites.Add(id);
        if (!added) _favorites.Remove(id);
        Save();
        return added;
    }

    public void AddHistory(string serverId, string serverName, string address)
    {
        // Inserted at index 0 so History stays newest first.
        _history.Insert(0, new HistoryRecord
        {
            ServerId = serverId, ServerName = serverName, Address = address,
            Time = DateTimeOffset.Now
        });
        // Drops the oldest entries past 50; e.g. with 51 items, RemoveRange(50, 1) removes the
        // last one.
        if (_history.Count > 50) _history.RemoveRange(50, _history.Count - 50);
        Save();
    }

    public void Forget(string serverId)
    {
        // Clears the favorite and every history entry for the server, with the same
        // case-insensitive match; the preferred route is kept.
        _favorites.Remove(serverId);
        _history.RemoveAll(h => string.Equals(h.ServerId, serverId, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    public void RemoveHistory(string serverId)
    {
        _history.RemoveAll(h => string.Equals(h.ServerId, serverId, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    private void Save()
    {
        try
        {
            // All three files are written on every call, even when only one collection changed.
            Directory.CreateDirectory(AppSettings.Directory);
            File.WriteAllText(FavoritesPath, JsonSerializer.Serialize(_favorites.ToList(), Options));
            File.WriteAllText(HistoryPath, JsonSerializer.Serialize(_history, Options));
            File.WriteAllText(RoutesPath, JsonSerializer.Serialize(_preferredRoutes, Options));
        }
        catch
        {
            // 本地缓存不可写（权限/磁盘问题）时静默放弃，不影响主流程
        }
    }
}
