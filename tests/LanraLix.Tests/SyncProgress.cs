namespace LanraLix.Tests;

/// <summary>An IProgress that reports on the caller's thread, so a test sees every report at once.</summary>
public sealed class SyncProgress<T>(Action<T> onReport) : IProgress<T>
{
    public void Report(T value) => onReport(value);
}
