using System;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 探测到的 Java 运行时。
/// </summary>
/// <param name="JavaPath">java.exe / javaw.exe 的完整路径。</param>
/// <param name="LibraryPath">运行时根目录（去掉 bin 目录后的路径）。</param>
/// <param name="MajorVersion">主版本号，如 8、17、21。</param>
/// <param name="Version">java -version 输出的原始版本串，如 17.0.9。</param>
/// <param name="Is64Bit">是否为 64 位运行时。</param>
public sealed record JavaRuntime(
    string JavaPath,
    string LibraryPath,
    int MajorVersion,
    string Version,
    bool Is64Bit)
{
    /// <summary>
    /// The bitness suffix is always added, giving for example "Java 17 (64位)".
    /// </summary>
    public string DisplayName => $"Java {MajorVersion}" + (Is64Bit ? " (64位)" : " (32位)");
}

/// <summary>
/// 自动下载 Java 时所需的信息。
/// </summary>
/// <param name="FeatureVersion">主版本号。</param>
/// <param name="ReleaseName">发布名（如 jdk-17.0.9+9）。可为空。</param>
/// <param name="FileName">安装包文件名。</param>
/// <param name="Url">直接下载地址。</param>
/// <param name="Sha256">包内 SHA-256；未知时为空，则只校验大小。</param>
/// <param name="SizeBytes">文件大小；未知时为 0。</param>
public sealed record JavaDownloadInfo(
    int FeatureVersion,
    string ReleaseName,
    string FileName,
    string Url,
    string Sha256,
    long SizeBytes)
{
    /// <summary>
    /// Divides by 1024 twice, so this is mebibytes rounded to one decimal: 52428800 bytes gives
    /// 50.0. An unknown size of 0 shows as 0.0.
    /// </summary>
    public double SizeMb => Math.Round(SizeBytes / 1024d / 1024d, 1);
}

/// <summary>
/// 安装进度。<see cref="Percentage"/> 为 -1 表示不确定进度。
/// </summary>
public sealed record InstallProgress(
    string Stage,
    int Percentage = -1,
    string? Detail = null,
    string? File = null,
    long FileDone = 0,
    long FileTotal = 0,
    double BytesPerSecond = 0,
    TimeSpan? Remaining = null)
{
    /// <summary>
    /// Any negative Percentage counts as indeterminate, not just -1, so callers should test this
    /// flag instead of comparing with -1.
    /// </summary>
    public bool IsIndeterminate => Percentage < 0;
}

/// <summary>
/// 安装结果。
/// </summary>
public sealed record InstallOutcome(bool Success, string Message, string? VersionId = null)
{
    public static InstallOutcome Ok(string versionId, string message) => new(true, message, versionId);
    /// <summary>
    /// A failure always leaves VersionId null, so a non-null VersionId implies Success.
    /// </summary>
    public static InstallOutcome Fail(string message) => new(false, message);
}

/// <summary>
/// 模组安装结果。
/// </summary>
public sealed record ModInstallOutcome(bool Success, string Message, string? FilePath = null)
{
    public static ModInstallOutcome Ok(string filePath, string message) => new(true, message, filePath);
    /// <summary>
    /// A failure always leaves FilePath null, so a non-null FilePath implies Success.
    /// </summary>
    public static ModInstallOutcome Fail(string message) => new(false, message);
}
