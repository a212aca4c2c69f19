/*
 * Declares the enums for download status and download category.
 */
namespace LanraLix.App.Services;

/// <summary>
/// Members number from zero, so a default DownloadStatus is 排队中.
/// </summary>
public enum DownloadStatus { 排队中, 下载中, 已完成, 失败, 已取消 }

public enum DownloadCategory { 游戏本体, 模组加载器, 光影, 模组 }
