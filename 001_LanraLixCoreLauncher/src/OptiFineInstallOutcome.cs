namespace LanraLix.Core.Launcher;

/// <summary>
/// 安装 OptiFine 的结果。
/// </summary>
public sealed record OptiFineInstallOutcome(bool Success, string VersionId, string Message);
