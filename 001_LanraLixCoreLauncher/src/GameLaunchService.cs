using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using LanraLix.Core.Models;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 启动游戏：用 GameArgumentsBuilder 拼出命令行、解压 natives、带上要进入的服务器，
/// 以游戏目录为工作目录启动 Java，并把游戏输出逐行交给 onLog。
/// </summary>
public sealed class GameLaunchService
{
    /// <summary>启动后观察这么久：这期间以非零退出码退出的视为启动失败。</summary>
    private static readonly TimeSpan StartupWatch = TimeSpan.FromSeconds(2);

    public async Task<GameLaunchOutcome> LaunchAsync(GameLaunchRequest request, Action<string> onLog, IProgress<InstallProgress>? progress)
    {
        if (!File.Exists(request.JavaPath))
        {
            return Fail("找不到 Java：" + request.JavaPath);
        }

        List<string> arguments;
        string workingDirectory;
        try
        {
            progress?.Report(new InstallProgress("正在生成启动参数", 20));
            using var builder = new GameArgumentsBuilder(request.GameRoot, request.VersionId);
            var launch = await builder.BuildAsync(request.Account, request.MinMemoryMb, request.MaxMemoryMb, request.WindowWidth,
                request.WindowHeight, request.IsFullScreen, request.IsVersionIsolation).ConfigureAwait(false);
            foreach (var warning in launch.Warnings)
            {
                onLog(warning);
            }

            progress?.Report(new InstallProgress("正在解压 natives", 50));
            builder.ExtractNatives(launch.NativesDirectory, onLog);
            arguments = new List<string>(launch.Segments);
            if (!string.IsNullOrWhiteSpace(request.ServerAddress))
            {
                var (host, port) = SplitServerAddress(request.ServerAddress.Trim());
                arguments.Add(UsesQuickPlay(request.GameRoot, request.VersionId)
                    ? $"--quickPlayMultiplayer \"{(host.Contains(':') ? $"[{host}]" : host)}:{port}\""
                    : $"--server {host} --port {port}");
            }

            workingDirectory = request.IsVersionIsolation
                ? Path.Combine(request.GameRoot, "versions", request.VersionId)
                : request.GameRoot;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return Fail("无法生成启动参数：" + ex.Message);
        }

        progress?.Report(new InstallProgress("正在启动游戏", 80));
        Directory.CreateDirectory(workingDirectory);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(request.JavaPath, string.Join(" ", arguments))
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        var recent = new Queue<string>();
        void OnLine(object _, DataReceivedEventArgs e)
        {
            if (e.Data is null)
            {
                return;
            }

            lock (recent)
            {
                recent.Enqueue(e.Data);
                if (recent.Count > 5) recent.Dequeue();
            }

            onLog(e.Data);
        }

        process.OutputDataReceived += OnLine;
        process.ErrorDataReceived += OnLine;
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            process.Dispose();
            return Fail("无法启动 Java：" + ex.Message);
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var exited = process.WaitForExit((int)StartupWatch.TotalMilliseconds);
        if (exited)
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                string tail;
                lock (recent)
                {
                    tail = string.Join(" / ", recent);
                }

                var code = process.ExitCode;
                process.Dispose();
                return Fail($"游戏启动后立即退出（退出码 {code}）" + (tail.Length > 0 ? "：" + tail : "。"));
            }
        }

        progress?.Report(new InstallProgress("游戏已启动", 100));
        return new GameLaunchOutcome
        {
            Success = true,
            Message = "游戏已启动",
            ProcessId = process.Id,
            Process = process,
            Arguments = arguments,
        };
    }

    /// <summary>"host" → (host, 25565)；"host:port"；"[v6]:port" 与不带端口的 IPv6 也能拆。</summary>
    public static (string Host, int Port) SplitServerAddress(string address)
    {
        const int DefaultPort = 25565;
        var text = (address ?? string.Empty).Trim();
        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']');
            if (close > 0)
            {
                var host = text[1..close];
                var rest = text[(close + 1)..];
                return (host, rest.StartsWith(':') && int.TryParse(rest[1..], out var v6Port) ? v6Port : DefaultPort);
            }
        }

        var colon = text.LastIndexOf(':');
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            return (text[..colon], int.TryParse(text[(colon + 1)..], out var port) ? port : DefaultPort);
        }

        return (text, DefaultPort);
    }

    /// <summary>1.20 起的版本用 --quickPlayMultiplayer 直接进服，更早的用 --server/--port。</summary>
    private static bool UsesQuickPlay(string gameRoot, string versionId)
    {
        using var chain = MinecraftVersionChain.Load(gameRoot, versionId);
        return VersionCompatibility.TryParseVersionKey(chain.Entries[^1].Id, out var key) && key >= 1.20;
    }

    private static GameLaunchOutcome Fail(string message) => new() { Success = false, Message = message };
}
