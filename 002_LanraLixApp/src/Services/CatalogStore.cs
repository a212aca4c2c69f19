/*
 * Keeps a server catalog on disk as three JSON files under one root: the catalog, a meta file with
 * revision, etag, update time and device id, and a list of retained entries. The constructor
 * creates the root and then loads or creates the meta, so Meta is set before any other member
 * runs. Save replaces the catalog through a temporary file, keeps the old one as
 * catalog.previous.json, then rewrites the meta. LoadEntries returns the catalog entries plus each
 * retained entry whose id the catalog lacks.
 */
using System.Text.Json;
using LanraLix.Core.Compat;
using LanraLix.Core.Models;

namespace LanraLix.App.Services;

/// <summary>本机磁盘缓存的目录数据。</summary>
/// <remarks>
/// 缓存既是离线回退源，也承载内容修订与设备标识：两者是大厅合并协议的状态，
/// 必须与目录一起落盘，否则重启后设备会被判定为新设备、修订会回退到 0。
/// </remarks>
public sealed record CatalogMeta(int Revision, string Etag, DateTimeOffset UpdatedAt, string DeviceId);

public sealed class CatalogStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for every read and
    /// write in this class.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _root;

    public CatalogStore(string? root = null)
    {
        _root = root ?? Path.Combine(AppSettings.Directory, "catalog");
        // The root must exist before LoadMeta runs, because LoadMeta may write a new meta file
        // into it.
        Directory.CreateDirectory(_root);
        Meta = LoadMeta();
    }

    public string Directory_ => _root;

    public string CatalogPath => Path.Combine(_root, "catalog.json");

    public string MetaPath => Path.Combine(_root, "catalog.meta.json");

    public string RetainedPath => Path.Combine(_root, "retained.json");

    public CatalogMeta Meta { get; private set; }

    public int Revision => Meta.Revision;

    public string? Etag => Meta.Etag;

    public DateTimeOffset? LastUpdatedAt =>
        Meta.UpdatedAt == default ? null : Meta.UpdatedAt;

    public string DeviceId => Meta.DeviceId;

    public bool HasCache => File.Exists(CatalogPath);

    public IReadOnlyList<ServerEntry> LoadEntries()
    {
        var list = new List<ServerEntry>();
        try
        {
            if (File.Exists(CatalogPath))
            {
                var document = JsonSerializer.Deserialize<CatalogDocumentDto>(File.ReadAllText(CatalogPath), Json);
                // Entries with a blank id are dropped. A missing file, a null document or a null
                // server list leaves this part empty.
                list.AddRange(document?.Servers?.Where(e => !string.IsNullOrWhiteSpace(e.Id)) ?? []);
            }
        }
        catch (Exception ex)
        {
            App.LogLine($"读取目录缓存失败：{ex.Message}");
        }

        // 保留条目。目录里若已有同 ID 条目则以目录为准。
        foreach (var retained in LoadRetained())
        {
            // Ids compare case-insensitively, so a retained "ABC" is skipped when the catalog
            // holds "abc".
            if (list.All(e => !string.Equals(e.Id, retained.Id, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(retained);
            }
        }

        return list;
    }

    public IReadOnlyList<ServerEntry> LoadRetained()
    {
        try
        {
            if (!File.Exists(RetainedPath))
            {
                return [];
            }

            // A read or parse failure is logged and counts as no retained entries.
            return JsonSerializer.Deserialize<List<ServerEntry>>(File.ReadAllText(RetainedPath), Json) ?? [];
        }
        catch (Exception ex)
        {
            App.LogLine($"读取保留条目失败：{ex.Message}");
            return [];
        }
    }

    /// <summary>把刷新时消失、但调用方要求保留的条目存下来，返回新增的保留条目数。</summary>
    public int RetainRemoved(IEnumerable<ServerEntry> removed, Func<string, bool> shouldRetain)
    {
        var retained = LoadRetained().ToList();
        var added = 0;
        foreach (var entry in removed)
        {
            // Blank ids and ids the caller declines are skipped before the duplicate check.
            if (string.IsNullOrWhiteSpace(entry.Id) || !shouldRetain(entry.Id!))
            {
                continue;
            }

            // This also catches repeats within removed itself. For removed [A, a, B] and an empty
            // retained list, A and B are added and 2 is returned.
            if (retained.Any(e => string.Equals(e.Id, entry.Id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            retained.Add(entry);
            added++;
        }

        // The file is written only when at least one entry was added.
        if (added > 0)
        {
            SaveRetained(retained);
        }

        return added;
    }

    /// <summary>从保留条目里移除指定服务器。</summary>
    public void DropRetained(string serverId)
    {
        var retained = LoadRetained()
            .Where(e => !string.Equals(e.Id, serverId, StringComparison.OrdinalIgnoreCase)).ToList();
        // The file is rewritten even when no entry matched, and it is created with an empty list
        // if it did not exist.
        SaveRetained(retained);
    }

    private void SaveRetained(IReadOnlyList<ServerEntry> retained)
    {
        try
        {
            File.WriteAllText(RetainedPath, JsonSerializer.Serialize(retained, Json));
        }
        catch (Exception ex)
        {
            App.LogLine($"保存保留条目失败：{ex.Message}");
        }
    }

    public void Save(CatalogDocumentDto document)
    {
        var tempPath = CatalogPath + ".tmp";
        // Writing the temporary file first leaves the current catalog untouched if serialisation
        // or the write fails. Save catches nothing, so such a failure reaches the caller with Meta
        // unchanged.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(document, Json));
        if (File.Exists(CatalogPath))
        {
            File.Copy(CatalogPath, Path.Combine(_root, "catalog.previous.json"), overwrite: true);
        }

        NetCompat.MoveFile(tempPath, CatalogPath, overwrite: true);
        // The with expression carries the device id over; only revision, etag and update time come
        // from the document.
        Meta = Meta with { Revision = document.Revision, Etag = document.Etag, UpdatedAt = document.UpdatedAt };
        SaveMeta(Meta);
    }

    private CatalogMeta LoadMeta()
    {
        try
        {
            if (File.Exists(MetaPath))
            {
                var meta = JsonSerializer.Deserialize<CatalogMeta>(File.ReadAllText(MetaPath), Json);
                if (meta != null)
                {
                    // A meta file with a blank device id keeps its revision but gets a new id,
                    // which is written at once so that the device keeps it.
                    if (string.IsNullOrWhiteSpace(meta.DeviceId))
                    {
                        meta = meta with { DeviceId = NewDeviceId() };
                        SaveMeta(meta);
                    }
                    return meta;
                }
            }
        }
        catch (Exception ex)
        {
            App.LogLine($"读取目录缓存元信息失败：{ex.Message}");
        }

        // Reached when the meta file is absent, unreadable or deserialises to null. The result has
        // revision 0, an empty etag, a default time and a new device id, and it is saved at once.
        var fresh = new CatalogMeta(0, string.Empty, default, NewDeviceId());
        SaveMeta(fresh);
        return fresh;
    }

    private void SaveMeta(CatalogMeta meta)
    {
        try
        {
            File.WriteAllText(MetaPath, JsonSerializer.Serialize(meta, Json));
        }
        catch (Exception ex)
        {
            App.LogLine($"写入目录缓存元信息失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewDeviceId() => Guid.NewGuid().ToString("N");
}
