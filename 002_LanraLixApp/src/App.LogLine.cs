using LanraLix.App.Services;

namespace LanraLix.App;

/// <summary>运行日志：不依赖 WPF，服务层与测试都能直接调用。</summary>
public partial class App
{
    private static readonly object LogGate = new();

    /// <summary>往设置目录下的 launcher.log 追加一行带时间戳的日志；写不进去时静默放弃。</summary>
    public static void LogLine(string message)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(AppSettings.Directory);
                File.AppendAllText(Path.Combine(AppSettings.Directory, "launcher.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // 日志只是辅助信息，不能影响主流程。
        }
    }
}
