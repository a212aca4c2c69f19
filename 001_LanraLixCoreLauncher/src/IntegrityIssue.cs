namespace LanraLix.Core.Launcher;

/// <summary>
/// 完整性校验发现的一个问题。
/// </summary>
public sealed record IntegrityIssue(string Category, string Target, string Reason);
