/*
 * Returns a server's icon bytes from an in-memory map, then from a png file under the icon folder,
 * then from CatalogApiClient. A fetched icon is written to disk, and every outcome is remembered
 * in memory. The memory check happens outside the semaphore, which limits disk and network work to
 * four callers at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.App.Services;

/// <summary>
/// 服务器图标的本机缓存。
///
/// 1. 内存里留一份用过的，再次请求时不再读盘；
/// 2. 磁盘上按 Sha256(id) 缓存 png。
///
/// 没有图标的服务器会在内存里记成 null，避免重复请求。
/// </summary>
public sealed class IconCache
{
    private readonly CatalogApiClient _api;
    private readonly string _root;
    private readonly object _memoryGate = new();
    private readonly Dictionary<string, byte[]?> _memory = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gate = new(4, 4);

    public IconCache(CatalogApiClient api, string? root = null)
    {
        _api = api;
        _root = root ?? Path.Combine(AppSettings.Directory, "catalog", "icons");
        Directory.CreateDirectory(_root);
    }

    public async Task<byte[]?> GetAsync(string serverId)
    {
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return null;
        }

        lock (_memoryGate)
        {
            // A remembered null also returns here, so a server with no icon, or one whose fetch
            // failed, is not retried while this instance lives.
            if (_memory.TryGetValue(serverId, out var known))
            {
                return known;
            }
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var path = PathFor(serverId);
            if (File.Exists(path))
            {
                var bytes = await NetCompat.ReadAllBytesAsync(path).ConfigureAwait(false);
                // A zero-length file counts as no icon.
                var value = bytes.Length == 0 ? (byte[]?)null : bytes;
                Remember(serverId, value);
                return value;
            }

            var fetched = await _api.GetIconAsync(serverId).ConfigureAwait(false);
            // An empty result is remembered but not written to disk, so another IconCache instance
            // will ask the API again.
            if (fetched is null || fetched.Length == 0)
            {
                Remember(serverId, null);
                return null;
            }

            await NetCompat.WriteAllBytesAsync(path, fetched).ConfigureAwait(false);
            Remember(serverId, fetched);
            return fetched;
        }
        catch (Exception ex)
        {
            App.LogLine($"取服务器图标失败（{serverId}）：{ex.Message}");
            Remember(serverId, null);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Remember(string serverId, byte[]? bytes)
    {
        lock (_memoryGate)
        {
            _memory[serverId] = bytes;
        }
    }

    private string PathFor(string serverId)
    {
        // The name is the first 32 hex characters of the SHA-256 of the UTF-8 id, lowercased.
        // Hashing is case-sensitive, so "A1" and "a1" share one memory entry but use separate
        // files.
        var hash = NetCompat.ToHexString(NetCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(serverId)), false)
                            .Substring(0, 32).ToLowerInvariant();
        return Path.Combine(_root, hash + ".png");
    }
}
