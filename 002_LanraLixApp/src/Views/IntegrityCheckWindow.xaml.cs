/*
 * Runs a SHA-1 integrity check on one installed game version and streams the results into a
 * colored log with a line cap. The version list is filled on Loaded. OnCheck drives
 * IntegrityService.CheckAsync, and both its progress entries and the final report lines go through
 * AppendLog into the _pending queue. While a check runs, the 120 ms timer drains that queue in
 * batches through FlushLog; at other times each entry is drawn at once. _busy and _cancellation
 * hold the state of the one check in flight and are shared by OnCheck, OnCancel, OnClose and the
 * copy button's label reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LanraLix.App.Services;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Views
{
    public partial class IntegrityCheckWindow : Window
    {
        // 做节流 + 行数封顶，否则几千个文件的日志会把 WPF TextBlock 撑爆
        private const int MaxLogLines = 2000;
        private readonly AppSession _session = AppSession.Current;
        private readonly IntegrityService _integrity = new IntegrityService();
        /// <summary>
        /// Entries waiting to be drawn. AppendLog fills the queue and only FlushLog empties it, and
        /// both run on the UI thread.
        /// </summary>
        private readonly Queue<IntegrityLogEntry> _pending = new Queue<IntegrityLogEntry>();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so FlushLog can touch the TextBlock directly.
        /// It runs only between SetRunningState(true) and the finally block in OnCheck.
        /// </summary>
        private readonly DispatcherTimer _flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };

        private CancellationTokenSource? _cancellation;
        private bool _busy;
        /// <summary>
        /// Number of Runs currently in LogText. Each Run counts as one line, and this is the value
        /// compared against MaxLogLines when trimming.
        /// </summary>
        private int _lineCount;
        /// <summary>
        /// Cleared when the user scrolls up away from the bottom, so new lines stop moving the
        /// view. It is set again once they scroll back to the end.
        /// </summary>
        private bool _followTail = true;
        private string? _lastResultText;   // 最近一次检查的结论文本（供「复制结果」按钮用）

        public IntegrityCheckWindow(string? preferredVersionId)
        {
            InitializeComponent();
            _flushTimer.Tick += (_, _) => FlushLog();
            Loaded += (_, _) =>
            {
                // Only usable versions are offered, so a check never starts on a version the
                // installation service reports as unusable.
                var installed = _session.Installation.GetInstalledVersions(_session.GameRoot)
                    .Where(v => v.IsUsable)
                    .Select(v => v.Id)
                    .ToList();
                VersionBox.ItemsSource = installed;
                // When the preferred id is null or not in the list, IndexOf gives -1 and the first
                // entry is selected instead. An empty list leaves nothing selected.
                var index = preferredVersionId is null ? -1 : installed.IndexOf(preferredVersionId);
                VersionBox.SelectedIndex = index >= 0 ? index : (installed.Count > 0 ? 0 : -1);
                AppendLog(new IntegrityLogEntry(IntegrityLogKind.Info,
                    "选择版本后点「开始检查」，将按版本 JSON 里的 SHA-1 校验客户端 jar、库文件与资源文件。"));
                FlushLog();
            };
        }

        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            // This one guard blocks a second click while a check runs and also blocks a missing
            // selection. In both cases no token source or timer is created.
            if (_busy || VersionBox.SelectedItem is not string versionId)
            {
                AppendLog(new IntegrityLogEntry(IntegrityLogKind.Fail, "请先选择一个已安装的版本。"));
                FlushLog();
                return;
            }

            _busy = true;
            // A fresh token source for each run. OnCancel and OnClose cancel through this field,
            // and the finally block disposes it and clears it.
            _cancellation = new CancellationTokenSource();
            _lastResultText = null;
            CopyResultButton.IsEnabled = false;
            CopyResultButton.Content = "复制结果";
            // Starts the flush timer, so from here on AppendLog only queues entries and the log is
            // redrawn in 120 ms batches.
            SetRunningState(true);
            StatusText.Text = "正在检查 " + versionId + " …";
            AppendLog(new IntegrityLogEntry(IntegrityLogKind.Header, "开始检查 " + versionId));

            try
            {
                // Progress<T> captures the UI SynchronizationContext when it is created here.
                // CheckAsync can therefore report from any thread while AppendLog still runs on
                // the UI thread.
                IProgress<IntegrityLogEntry> progress = new Progress<IntegrityLogEntry>(AppendLog);
                var report = await _integrity.CheckAsync(_session.GameRoot, versionId, progress, _cancellation.Token);
                AppendLog(new IntegrityLogEntry(IntegrityLogKind.Header, "检查结果"));
                AppendLog(new IntegrityLogEntry(report.IsHealthy ? IntegrityLogKind.Pass : IntegrityLogKind.Fail,
                    report.IsHealthy ? versionId + " 完整性检查通过" : versionId + " 存在问题"));
                AppendLog(new IntegrityLogEntry(IntegrityLogKind.Info, report.Summary));
                _lastResultText = BuildResultText(versionId, report);
                CopyResultButton.IsEnabled = true;
                // Only the first 80 issues go into the log, while the full list stays in
                // _lastResultText for copying. With 95 issues, for example, 80 lines are shown
                // followed by a note that 15 were omitted.
                foreach (var issue in report.Issues.Take(80))
                {
                    AppendLog(new IntegrityLogEntry(IntegrityLogKind.Fail,
                        "[" + issue.Category + "] " + issue.Target + "：" + issue.Reason));
                }

                if (report.Issues.Count > 80)
                {
                    AppendLog(new IntegrityLogEntry(IntegrityLogKind.Info, $"（其余 {report.Issues.Count - 80} 条已省略）"));
                }

                if (report.Issues.Count > 0)
                {
                    AppendLog(new IntegrityLogEntry(IntegrityLogKind.Info, "可在设置页点「安装版本…」重装该版本补全文件。"));
                }

                StatusText.Text = report.IsHealthy ? "检查完成：全部通过" : $"检查完成：{report.Missing} 个缺失、{report.HashMismatch} 个哈希不符";
            }
            catch (OperationCanceledException)
            {
                // Reached after OnCancel or OnClose cancels the token. The copy button stays
                // disabled because no report was produced.
                AppendLog(new IntegrityLogEntry(IntegrityLogKind.Info, "已终止校验（已校验的部分结果在上面）。"));
                StatusText.Text = "已终止";
            }
            catch (Exception ex)
            {
                AppendLog(new IntegrityLogEntry(IntegrityLogKind.Fail, "检查失败：" + ex.Message));
                StatusText.Text = "检查失败";
                App.LogLine($"完整性检查失败（{versionId}）：{ex}");
            }
            finally
            {
                _busy = false;
                // Disposing happens after any Cancel call. The field is then nulled, so a later
                // OnCancel or OnClose finds nothing to cancel.
                _cancellation?.Dispose();
                _cancellation = null;
                SetRunningState(false);
                // The timer is stopped before the final FlushLog, so that flush draws whatever the
                // last ticks left in _pending. After this, AppendLog flushes immediately again.
                _flushTimer.Stop();
                FlushLog();
            }
        }

        private void SetRunningState(bool running)
        {
            VersionBox.IsEnabled = !running;
            CheckButton.IsEnabled = !running;
            CheckButton.Content = running ? "检查中…" : "开始检查";
            CancelButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.IsEnabled = running;
            if (running)
            {
                _flushTimer.Start();
            }
        }

        private static string BuildResultText(string versionId, IntegrityReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Minecraft 完整性检查结果 —— {versionId} —— {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine(report.IsHealthy ? "结论：通过（客户端 jar / 库 / 资源 均已通过 SHA-1 校验）" : "结论：存在问题");
            sb.AppendLine(report.Summary);
            if (report.Issues.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("问题明细：");
                foreach (var issue in report.Issues)
                {
                    sb.AppendLine("[" + issue.Category + "] " + issue.Target + "：" + issue.Reason);
                }
            }
            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private void OnCopyResult(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_lastResultText))
            {
                return;
            }

            try
            {
                // Clipboard.SetText can throw, so a failure only changes the button label and is
                // written to the app log.
                Clipboard.SetText(_lastResultText);
                CopyResultButton.Content = "已复制";
            }
            catch (Exception ex)
            {
                App.LogLine("复制完整性结果失败：" + ex.Message);
                CopyResultButton.Content = "复制失败";
            }

            // The label reset runs later on the UI thread, and nothing waits for it.
            _ = RestoreCopyButtonAsync();
        }

        private async Task RestoreCopyButtonAsync()
        {
            await Task.Delay(1500);
            // If a new check has started in the meantime, OnCheck has already reset the label, so
            // it is left alone.
            if (!_busy)
            {
                CopyResultButton.Content = "复制结果";
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (!_busy)
            {
                return;
            }
            // The button is disabled at once so repeated clicks do nothing. Cancellation is
            // cooperative, and the UI is restored only when OnCheck reaches its finally block.
            CancelButton.IsEnabled = false;
            StatusText.Text = "正在终止…";
            _cancellation?.Cancel();
        }

        private void AppendLog(IntegrityLogEntry entry)
        {
            _pending.Enqueue(entry);
            // Outside a run no timer is draining the queue, so the entry is drawn straight away.
            if (!_flushTimer.IsEnabled)
            {
                FlushLog();
            }
        }

        private void FlushLog()
        {
            while (_pending.Count > 0)
            {
                var entry = _pending.Dequeue();
                var prefix = entry.Kind switch
                {
                    IntegrityLogKind.Pass => "✓ ",
                    IntegrityLogKind.Fail => "✗ ",
                    _ => string.Empty,
                };
                // Each entry becomes one Run ending in a newline, which is why one Run counts as
                // one line. Info and any other kinds use the TextMutedBrush resource.
                var run = new Run(prefix + entry.Text + Environment.NewLine)
                {
                    Foreground = entry.Kind switch
                    {
                        IntegrityLogKind.Fail => new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)),
                        IntegrityLogKind.Pass => new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
                        IntegrityLogKind.Header => new SolidColorBrush(Color.FromRgb(0x1A, 0x73, 0xE8)),
                        _ => (Brush)FindResource("TextMutedBrush"),
                    },
                };
                LogText.Inlines.Add(run);
                _lineCount++;
            }

            // The oldest Runs are removed from the front until MaxLogLines remain. For example,
            // 2003 lines after a batch means three removals.
            while (_lineCount > MaxLogLines && LogText.Inlines.Count > 0)
            {
                LogText.Inlines.Remove(LogText.Inlines.FirstInline!);
                _lineCount--;
            }

            if (_followTail)
            {
                LogScroll.ScrollToEnd();
            }
        }

        private void OnLogScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Growth of the content without a scroll move (new lines appended) must not clear
            // _followTail. Only an actual offset change re-evaluates it.
            if (e.ExtentHeightChange != 0 && e.VerticalChange == 0)
            {
                return;
            }

            // Being within 4 units of the bottom still counts as at the end. With ScrollableHeight
            // 1000, an offset of 996 keeps following and 990 does not.
            _followTail = LogScroll.VerticalOffset >= LogScroll.ScrollableHeight - 4;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                // Closing during a check needs confirmation. Declining keeps the window open and
                // the check running.
                if (!MessageWindow.Confirm(this, "检查完整性", "校验还在进行中，确定要终止并关闭窗口吗？",
                        "终止并关闭", "继续校验"))
                {
                    return;
                }

                // The token is cancelled before Close so CheckAsync can stop instead of continuing
                // after the window is gone.
                _cancellation?.Cancel();
            }

            Close();
        }

        private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the mouse button to be held down, hence the check on the event's
            // button state.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
