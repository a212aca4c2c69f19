/*
 * Immutable records describe game versions, modpack file entries, a parsed modpack and an install
 * outcome. A modpack's files are split into two lists: remote files, which need a download URL,
 * and archive files, which are extracted from the pack itself. ModpackInfo recomputes its file
 * counts and one-line summary from these lists on every read.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 游戏版本信息
/// </summary>
public sealed record GameVersionInfo(
    string Id,
    string DisplayName,
    VersionSource Source,
    string? Type = null)
{
    /// <summary>是否已安装到本地</summary>
    public bool IsInstalled => Source == VersionSource.本地已安装;
    /// <summary>是否可以启动（已安装且没有问题）</summary>
    public bool IsUsable { get; init; } = true;
}

/// <summary>
/// 模组包文件清单项
/// </summary>
public sealed record ModpackFile(
    string RelativePath,
    string DownloadUrl,
    long SizeBytes,
    string? Sha1 = null,
    bool FromArchive = false)
{
    /// <summary>是否需要从整合包中提取（而非单独下载）</summary>
    public bool IsFromArchive => FromArchive;
    /// <summary>是否缺少下载地址（非整合包内文件且 URL 为空）</summary>
    public bool IsUnresolved => !FromArchive && string.IsNullOrWhiteSpace(DownloadUrl);
}

/// <summary>
/// 模组包导入结果
/// </summary>
public sealed record ModpackInfo
{
    public required ModpackFormat Format { get; init; }
    public required string Name { get; init; }
    public string? MinecraftVersion { get; init; }
    public string? Loader { get; init; }  // Fabric/Forge/NeoForge/Quilt
    /// <summary>
    /// Summary appends this after the loader text only when it is not blank, so a null Loader with
    /// a set version still shows the fallback label followed by the version.
    /// </summary>
    public string? LoaderVersion { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Only this list feeds UnresolvedFileCount. Both lists default to empty, so the counts read
    /// zero rather than failing.
    /// </summary>
    public IReadOnlyList<ModpackFile> RemoteFiles { get; init; } = [];
    public IReadOnlyList<ModpackFile> ArchiveFiles { get; init; } = [];

    /// <summary>缺少下载地址的文件数（unresolved）</summary>
    public int UnresolvedFileCount => RemoteFiles.Count(f => f.IsUnresolved);
    /// <summary>总文件数</summary>
    public int TotalFileCount => RemoteFiles.Count + ArchiveFiles.Count;
    /// <summary>格式摘要</summary>
    public string Summary => $"{Format}｜MC {MinecraftVersion ?? "未知"}｜{Loader ?? "原版"}"
        + (string.IsNullOrWhiteSpace(LoaderVersion) ? "" : " " + LoaderVersion)
        + $"｜共 {TotalFileCount} 个文件";
}

/// <summary>
/// 整合包安装结果
/// </summary>
public sealed record ModpackInstallResult
{
    /// <summary>
    /// Defaults to false, so a result created without setting it reads as a failure.
    /// </summary>
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    /// <summary>成功安装的游戏实例ID</summary>
    public string? InstanceId { get; init; }
    /// <summary>跳过的文件数</summary>
    public int SkippedFiles { get; init; }
    /// <summary>下载失败的文件列表</summary>
    public IReadOnlyList<string> FailedFiles { get; init; } = [];
}
