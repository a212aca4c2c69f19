/*
 * Searches the machine for Java runtimes in two stages: a fast scan that starts when the window
 * loads, and an optional deep scan that the user starts and can stop. Both stages run the
 * session's Java detector on a worker thread. Progress messages are sent back to the UI thread
 * through the dispatcher, and the results go to ApplyResults, which merges them by path into
 * Result and the session's cache. The window can close while a scan is still running, so the
 * closed flag keeps a late result from being applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LanraLix.App.Services;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Views;

public partial class JavaSearchWindow : Window
{
    private readonly AppSession _session = AppSession.Current;
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Non-null only while a deep scan runs; the finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _deepScan;
    private IReadOnlyList<JavaRuntime> _result = Array.Empty<JavaRuntime>();
    /// <summary>
    /// True during a deep scan, which turns the deep-scan button into a stop button.
    /// </summary>
    private bool _busy;
    private bool _closed;

    public JavaSearchWindow() {
        InitializeComponent();
        Loaded += async (_, _) => await FastScanAsync();
        Closed += (_, _) => { _closed = true; _deepScan?.Cancel(); };
    }

    /// <summary>扫描得到的 Java 列表（可能为空）。</summary>
    public IReadOnlyList<JavaRuntime> Result => _result;

    // 快速扫描：不会去遍历各个磁盘，但同样包含官方启动器自带的 Java 运行时。
    private async Task FastScanAsync() {
        SearchTitle.Text = "正在快速扫描…";
        AppendLog("① 快速扫描：注册表 / JAVA_HOME / PATH / 常见安装目录 / 官方启动器运行时 / 上次深度扫描的记忆…");
        try {
            var found = await Task.Run(() => _session.Java.Detect(deepSearch: false, onProgress: message =>
                Dispatcher.Invoke(() => AppendLog(message))));
            // The window may have closed while detection ran on the worker thread.
            if (_closed) return;
            ApplyResults(found, "快速扫描");
        } catch (Exception ex) {
            AppendLog("快速扫描失败：" + ex.Message);
        }
        if (_closed) return;
        AppendLog("需要更多 Java 的话，点右下角「深度扫描」把各磁盘也翻一遍（最多 30 秒，可随时停止）。");
        SearchTitle.Text = "快速扫描完成";
        SearchProgress.IsIndeterminate = false;
        SearchProgress.Value = 100;
        DoneButton.IsEnabled = true;
        DeepScanButton.IsEnabled = true;
        DeepScanButton.Focus();
    }

    // 深度扫描：有时间限额，可随时点「停止扫描」中断，结果会记下来供下次快速扫描复用。
    private async void OnDeepScan(object sender, RoutedEventArgs e) {
        // A second press only requests cancellation; the button stays disabled until the running
        // scan's finally block re-enables it.
        if (_busy) {
            DeepScanButton.Content = "正在停止…";
            DeepScanButton.IsEnabled = false;
            _deepScan?.Cancel();
            return;
        }
        _busy = true;
        _deepScan = new CancellationTokenSource();
        var token = _deepScan.Token;
        DeepScanButton.Content = "停止扫描";
        SearchTitle.Text = "正在深度扫描…";
        SearchProgress.IsIndeterminate = true;
        AppendLog($"② 深度扫描：用户目录 + 各磁盘，最多 {_session.Java.DeepScanBudget.TotalSeconds:0} 秒（可随时停止）…");
        try {
            // The token goes to both Detect and Task.Run, so a cancel issued before the task
            // starts also ends up in the OperationCanceledException handler.
            var found = await Task.Run(() => _session.Java.Detect(deepSearch: true, onProgress: message =>
                Dispatcher.Invoke(() => AppendLog(message)), token), token);
            if (!_closed) {
                ApplyResults(found, "深度扫描");
                SearchTitle.Text = "已完成深度扫描";
            }
        } catch (OperationCanceledException) {
            AppendLog("深度扫描已停止（已经找到的 Java 已保留）。");
            SearchTitle.Text = "深度扫描已停止";
        } catch (Exception ex) {
            AppendLog("深度扫描失败：" + ex.Message);
            SearchTitle.Text = "深度扫描失败";
        } finally {
            _deepScan?.Dispose();
            _deepScan = null;
            _busy = false;
            SearchProgress.IsIndeterminate = false;
            SearchProgress.Value = 100;
            DeepScanButton.Content = $"深度扫描（{_session.Java.DeepScanBudget.TotalSeconds:0} 秒）";
            DeepScanButton.IsEnabled = true;
            DoneButton.IsEnabled = true;
        }
    }

    private void ApplyResults(IReadOnlyList<JavaRuntime> found, string phase) {
        var merged = _result.ToList();
        var added = new List<JavaRuntime>();
        foreach (var java in found) {
            // Paths are compared case-insensitively and the earlier entry wins, so a deep-scan hit
            // that matches a fast-scan path is neither added nor counted.
            if (!merged.Any(m => string.Equals(m.JavaPath, java.JavaPath, StringComparison.OrdinalIgnoreCase))) {
                merged.Add(java);
                added.Add(java);
            }
        }
        // Newest major version comes first and ties are ordered by path, so 21 sorts ahead of 17,
        // which sorts ahead of 8.
        _result = merged.OrderByDescending(j => j.MajorVersion).ThenBy(j => j.JavaPath,
            StringComparer.OrdinalIgnoreCase).ToList();
        // The cache receives the whole merged list each time, not just the new entries.
        _session.SetJavaCache(_result);
        foreach (var java in added)
            AppendLog("  · " + java.DisplayName + "  " + java.JavaPath);
        AppendLog($"{phase}结束：本次新增 {added.Count} 个，合计 {_result.Count} 个 Java 运行时。");
        SummaryText.Text = $"共 {_result.Count} 个";
    }

    /// <summary>
    /// Rebuilds the full log text on every call and touches controls, so it must run on the UI
    /// thread; this is why worker progress goes through Dispatcher.Invoke.
    /// </summary>
    private void AppendLog(string message) {
        _log.AppendLine(message);
        LogText.Text = _log.ToString();
        LogScroll.ScrollToEnd();
    }

    private void OnDone(object sender, RoutedEventArgs e) {
        // Cancels any running deep scan before closing; the Closed handler cancels it again
        // harmlessly.
        _deepScan?.Cancel();
        Close();
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
