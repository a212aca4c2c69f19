/*
 * Finds the skin image for a launcher account, trying a user-chosen local file first. Failing
 * that, it picks by account kind: Mojang's profile endpoints (offline accounts are looked up by
 * name) or the account's own Yggdrasil server. The profile's base64 textures property is decoded
 * to get the skin URL and model, and the PNG is then downloaded. Lookup outcomes, not-found
 * included, are kept per key in a process-wide dictionary saved as JSON and trusted for 24 hours.
 * Only the URL and model are cached, so every resolve still downloads the image. Errors are logged
 * and yield null.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using LanraLix.Core.Compat;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Services;

/// <summary>玩家皮肤：原始 PNG、是否细手臂模型与来源。</summary>
public sealed record SkinInfo(byte[]? SkinPng, bool IsSlim, string Source);

/// <summary>依账号解析皮肤 PNG：本地文件 > Mojang 正版 > Yggdrasil 外置；24h 本地缓存。</summary>
public sealed class SkinService
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// One shared client for all lookups and downloads.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static readonly string CachePath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanraLix",
            "skincache.json");

    private static readonly JsonSerializerOptions CacheOptions = new() { WriteIndented = true };
    /// <summary>
    /// Process-wide cache shared by every instance; loaded lazily from disk on first use and
    /// rewritten in full on each save. Reads and saves hold CacheGate, since lookups for several
    /// accounts resume on pool threads.
    /// </summary>
    private static Dictionary<string, CacheEntry>? _cache;
    private static readonly object CacheGate = new();

    /// <summary>
    /// Found = false records a confirmed miss, so a missing profile is not asked for again until
    /// the entry ages out.
    /// </summary>
    private sealed record CacheEntry(
        string? SkinUrl,
        bool IsSlim,
        string? Source,
        bool Found,
        DateTimeOffset FetchedAt);

    public async Task<SkinInfo?> ResolveAsync(AccountProfile? account, CancellationToken cancellationToken = default)
    {
        if (account is null)
        {
            return null;
        }

        var local = LocalSkinStore.Get(account);
        if (local is not null)
        {
            try
            {
                // Local files are always reported as the wide model, since no model information is
                // available for them.
                return new SkinInfo(File.ReadAllBytes(local), false, "本地文件");
            }
            catch (Exception exception)
            {
                App.LogLine($"读取本地皮肤失败（{local}）：{exception.Message}");
            }
        }

        try
        {
            // Any network, HTTP status or JSON error from the remote paths lands in the catch
            // below and yields null.
            return account.Kind switch
            {
                AccountKind.微软 => await ResolveMojangAsync(account.Uuid, account.Name, cancellationToken).ConfigureAwait(false),
                AccountKind.外置 => await ResolveYggdrasilAsync(account, cancellationToken).ConfigureAwait(false),
                AccountKind.离线 => await ResolveMojangAsync(null, account.Name, cancellationToken).ConfigureAwait(false),
                _ => null,
            };
        }
        catch (Exception exception)
        {
            App.LogLine($"获取皮肤失败（{account.Kind}）：{exception.Message}");
            return null;
        }
    }

    private static async Task<SkinInfo?> ResolveMojangAsync(string? uuid, string? name, CancellationToken cancellationToken)
    {
        // A uuid takes priority; otherwise the name is lowercased. For example, "Steve" gives
        // "name:steve", so differently cased names share one entry.
        var key = !string.IsNullOrWhiteSpace(uuid)
            ? "uuid:" + uuid
            : string.IsNullOrWhiteSpace(name) ? null : "name:" + name.ToLowerInvariant();
        if (key is null)
        {
            return null;
        }

        if (TryGetCache(key, out var cached))
        {
            // A cache hit skips the profile lookup but still downloads the PNG from the cached
            // URL.
            return cached!.Found ? await DownloadSkinAsync(cached.SkinUrl!, cached.IsSlim, cached.Source ?? "Mojang", cancellationToken).ConfigureAwait(false) : null;
        }

        // Name-only accounts first turn the name into a uuid through the profile lookup.
        if (string.IsNullOrWhiteSpace(uuid) && !string.IsNullOrWhiteSpace(name))
        {
            var lookup = await Http.GetAsync("https://api.mojang.com/users/profiles/minecraft/" + Uri.EscapeDataString(name), cancellationToken).ConfigureAwait(false);
            // 204 or 404 means no such player; this is cached as a miss rather than thrown.
            if (lookup.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotFound)
            {
                SaveCache(key, new CacheEntry(null, false, null, false, DateTimeOffset.Now));
                return null;
            }

            // Any other non-success status throws and is not cached.
            lookup.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await NetCompat.ReadAsStringAsync(lookup.Content, cancellationToken).ConfigureAwait(false));
            uuid = document.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
        }

        // Also covers a lookup response without an "id" property.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            SaveCache(key, new CacheEntry(null, false, null, false, DateTimeOffset.Now));
            return null;
        }

        var profile = await Http.GetAsync("https://sessionserver.mojang.com/session/minecraft/profile/" + uuid, cancellationToken).ConfigureAwait(false);
        if (profile.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotFound)
        {
            SaveCache(key, new CacheEntry(null, false, null, false, DateTimeOffset.Now));
            return null;
        }

        profile.EnsureSuccessStatusCode();
        var parsed = ParseTextures(await NetCompat.ReadAsStringAsync(profile.Content, cancellationToken).ConfigureAwait(false), "Mojang");
        return await CacheAndDownloadAsync(key, parsed, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<SkinInfo?> ResolveYggdrasilAsync(AccountProfile account, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(account.ServerUrl) || string.IsNullOrWhiteSpace(account.Uuid))
        {
            return null;
        }

        var root = account.ServerUrl!.TrimEnd('/');
        // The key includes the trimmed server root, so the same uuid on different servers keeps
        // separate entries.
        var key = "ygg:" + root + ":" + account.Uuid;
        if (TryGetCache(key, out var cached))
        {
            return cached!.Found ? await DownloadSkinAsync(cached.SkinUrl!, cached.IsSlim, cached.Source ?? root, cancellationToken).ConfigureAwait(false) : null;
        }

        var response = await Http.GetAsync($"{root}/sessionserver/session/minecraft/profile/{account.Uuid}", cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotFound)
        {
            SaveCache(key, new CacheEntry(null, false, null, false, DateTimeOffset.Now));
            return null;
        }

        response.EnsureSuccessStatusCode();
        var parsed = ParseTextures(await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false), root);
        return await CacheAndDownloadAsync(key, parsed, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<SkinInfo?> CacheAndDownloadAsync(string key, (string Url, bool Slim, string Source)? parsed, CancellationToken cancellationToken)
    {
        // A profile with no usable textures is cached as not found.
        if (parsed is not var (skinUrl, isSlim, source))
        {
            SaveCache(key, new CacheEntry(null, false, null, false, DateTimeOffset.Now));
            return null;
        }

        // The entry is saved before the download, so a failed download still leaves the URL
        // cached.
        SaveCache(key, new CacheEntry(skinUrl, isSlim, source, true, DateTimeOffset.Now));
        return await DownloadSkinAsync(skinUrl, isSlim, source, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<SkinInfo?> DownloadSkinAsync(string skinUrl, bool isSlim, string source, CancellationToken cancellationToken)
    {
        var bytes = await NetCompat.GetByteArrayAsync(Http, skinUrl, cancellationToken).ConfigureAwait(false);
        return new SkinInfo(bytes, isSlim, source);
    }

    private static (string Url, bool Slim, string Source)? ParseTextures(string profileJson, string source)
    {
        using var document = JsonDocument.Parse(profileJson);
        if (!document.RootElement.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var property in properties.EnumerateArray())
        {
            if (!property.TryGetProperty("name", out var propName) || propName.GetString() != "textures")
            {
                continue;
            }

            // Properties other than "textures", or with an empty value, are skipped.
            if (!property.TryGetProperty("value", out var valueElement) || valueElement.GetString() is not { Length: > 0 } valueBase64)
            {
                continue;
            }

            // The value is base64-encoded JSON; malformed base64 or JSON throws up to
            // ResolveAsync.
            using var decoded = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(valueBase64)));
            if (!decoded.RootElement.TryGetProperty("textures", out var textures)
                || !textures.TryGetProperty("SKIN", out var skin)
                || !skin.TryGetProperty("url", out var urlElement)
                || urlElement.GetString() is not { Length: > 0 } url)
            {
                // Stops at the first textures property: if it lacks a SKIN url, later properties
                // are not examined.
                return null;
            }

            // Only a model value of exactly "slim" counts; a missing metadata block means the wide
            // model.
            var isSlim = skin.TryGetProperty("metadata", out var metadata)
                && metadata.TryGetProperty("model", out var model)
                && model.GetString() == "slim";
            return (url, isSlim, source);
        }

        return null;
    }

    private static bool TryGetCache(string key, out CacheEntry? entry)
    {
        entry = null;
        CacheEntry? hit;
        lock (CacheGate)
        {
            // The lookup runs under the lock because LoadCache may fill the shared field and
            // SaveCache mutates the dictionary.
            LoadCache().TryGetValue(key, out hit);
        }
        if (hit is null)
        {
            return false;
        }

        // Stale entries are treated as misses but not removed; the next save for that key
        // overwrites them. For example, an entry fetched 25 hours ago misses.
        if (DateTimeOffset.Now - hit.FetchedAt > CacheLifetime)
        {
            return false;
        }

        entry = hit;
        return true;
    }

    private static void SaveCache(string key, CacheEntry entry)
    {
        try
        {
            lock (CacheGate)
            {
                var cache = LoadCache();
                // The in-memory entry is updated before the file write, so it stays in effect even
                // if writing fails.
                cache[key] = entry;
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                // The whole dictionary is rewritten on every save.
                File.WriteAllText(CachePath, JsonSerializer.Serialize(cache, CacheOptions));
            }
        }
        catch (Exception exception)
        {
            App.LogLine("写入皮肤缓存失败：" + exception.Message);
        }
    }

    private static Dictionary<string, CacheEntry> LoadCache()
    {
        if (_cache is not null)
        {
            return _cache;
        }

        try
        {
            // Called only under CacheGate. A file that deserializes to null becomes an empty
            // dictionary.
            _cache = File.Exists(CachePath)
                ? JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(CachePath)) ?? new()
                : new Dictionary<string, CacheEntry>();
        }
        catch (Exception)
        {
            // A corrupt or unreadable file starts an empty cache, and the next save replaces the
            // file with it.
            _cache = new Dictionary<string, CacheEntry>();
        }

        return _cache;
    }

    private static System.Net.Http.HttpClient CreateClient()
    {
        // Requests longer than 20 seconds are cancelled by the client and surface as exceptions to
        // the resolve path.
        var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LanraLixLauncher/0.1 (launcher.example)");
        return client;
    }
}
