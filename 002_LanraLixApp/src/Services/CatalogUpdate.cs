/*
 * Summarizes a catalog refresh between two revisions, empty when nothing was added or removed.
 */
namespace LanraLix.App.Services;

/// <summary>
/// 目录增量更新摘要：本次修订相对上一次拉取的新增/移除数。
/// </summary>
public sealed record CatalogUpdate(int FromRevision, int ToRevision,
                                   int Added, int Removed, string Note)
{
    public bool IsEmpty => Added == 0 && Removed == 0;
}
