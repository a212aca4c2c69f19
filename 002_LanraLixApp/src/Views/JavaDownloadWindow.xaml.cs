/*
 * Finds or installs a Java runtime suitable for one game version. The constructor fixes the wanted
 * feature version and tries a quick scan. Only when that finds nothing suitable does it schedule a
 * deep scan for Loaded and disable the start button. A match from either scan goes to UseExisting;
 * otherwise OnStart installs the runtime and refreshes the session's Java cache. The outcome is
 * exposed through InstalledJava and StatusMessage.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LanraLix.App.Services;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Views
{
    public partial class JavaDownloadWindow : Window
    {
        private readonly AppSession _session = AppSession.Current;
        /// <summary>
        /// Cancelled in Closed and never reset, so the deep scan stops once the window is gone.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly int _wantedVersion;
        private bool _busy;

        public JavaDownloadWindow(int featureVersion, string versionId)
        {
            InitializeComponent();
            // When AllowsNewerJava rejects the version, the wanted version becomes 8 regardless of
            // featureVersion. With featureVersion 17, for example, it gives 8.
            _wantedVersion = JavaRuntimeService.AllowsNewerJava(versionId) ? featureVersion : 8;
            VersionId = versionId;
            // 用户关掉窗口时也要停掉后台的深度扫描，别让它继续读磁盘
            Closed += (_, _) => _lifetime.Cancel();
            // Because a rejected version always gets 8, the first text also appears when
            // featureVersion is itself 8.
            RequirementText.Text = _wantedVersion == featureVersion
                ? $"{versionId} 需要 Java {featureVersion}"
                : $"{versionId} 属于老版本（1.13 之前），只能用 Java {_wantedVersion}";

            // 快速扫描没找到 ≠ 本机没有：有些机子的 Java 装在放游戏的盘、PATH 里没写、
            // java.exe 也不在常见子目录下，这种情况下直接下载一份等于白下。
            var known = _session.GetJavaRuntimes(false).ToList();
            var existing = JavaRuntimeService.PickBest(known, versionId, _wantedVersion);
            if (existing != null)
            {
                // Returning here skips registering the deep scan, so the start button stays hidden
                // and no scan runs.
                UseExisting(existing, known.Count);
                return;
            }

            StatusMessage = "正在确认…";
            StatusText.Text = "正在深度扫描本机 Java（最多 30 秒，可关闭窗口取消）…";
            DetailText.Text = $"快扫只找到 {known.Count} 个 Java，都不满足 Java {_wantedVersion}；" +
                              "先翻一遍各磁盘再决定要不要下载。";
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.IsIndeterminate = true;
            StartButton.IsEnabled = false;
            // Exceptions are caught inside DeepScanAsync, so this async lambda does not throw into
            // the dispatcher.
            Loaded += async (_, _) => await DeepScanAsync();
        }

        public string VersionId { get; }
        public string StatusMessage { get; private set; } = string.Empty;
        public JavaRuntime? InstalledJava { get; private set; }

        private void UseExisting(JavaRuntime existing, int detectedCount)
        {
            InstalledJava = existing;
            StatusMessage = "已存在适配版本（" + existing.DisplayName + "），无需下载。";
            StatusText.Text = StatusMessage;
            DetailText.Text = $"本机已检测到 {detectedCount} 个 Java 运行时，其中 {existing.DisplayName} 满足要求：\n{existing.JavaPath}";
            StartButton.Visibility = Visibility.Collapsed;
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Visibility = Visibility.Collapsed;
        }

        private async Task DeepScanAsync()
        {
            try
            {
                // The scan runs on a pool thread, so its status callback must marshal to the UI
                // through Dispatcher.Invoke. The same token can stop both the queued task and the
                // scan itself.
                var deep = await Task.Run(() => _session.DeepScanJava(message =>
                    Dispatcher.Invoke(() => StatusText.Text = message), _lifetime.Token), _lifetime.Token);
                var found = JavaRuntimeService.PickBest(deep, VersionId, _wantedVersion);
                if (found != null) { UseExisting(found, deep.Count); return; }
                StatusMessage = "尚未下载。";
                StatusText.Text = StatusMessage;
                DetailText.Text = $"深度扫描后本机共 {deep.Count} 个 Java 运行时，但都不满足 Java {_wantedVersion}。\n" +
                                  $"点「开始下载」将从 Adoptium 下载 JDK {_wantedVersion}（约 190–200 MB），" +
                                  "安装到 %APPDATA%\\LanraLix\\runtime。";
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Visibility = Visibility.Collapsed;
                StartButton.IsEnabled = true;
            }
            catch (OperationCanceledException) { /* 窗口关了，没事 */ }
            catch (Exception ex)
            {
                // Any other scan failure still allows a download, because only cancellation means
                // the window has been closed.
                StatusMessage = "扫描失败：" + ex.Message;
                StatusText.Text = StatusMessage + "；可以直接点「开始下载」。";
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Visibility = Visibility.Collapsed;
                StartButton.IsEnabled = true;
            }
        }

        private async void OnStart(object sender, RoutedEventArgs e)
        {
            // Blocks re-entry while an install is running. _busy is cleared in the finally block
            // whatever the outcome.
            if (_busy)
            {
                return;
            }

            _busy = true;
            StartButton.IsEnabled = false;
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Value = 0;
            try
            {
                IProgress<InstallProgress> progress = new Progress<InstallProgress>(p =>
                {
                    // A negative percentage is treated as unknown and leaves the bar at its last
                    // value.
                    if (p.Percentage >= 0)
                    {
                        DownloadProgress.Value = p.Percentage;
                    }

                    StatusText.Text = p.Detail is null ? $"{p.Stage}（{p.Percentage}%）" : $"{p.Stage} · {p.Detail}";
                });
                var installed = await _session.Java.InstallAsync(_wantedVersion, progress);
                InstalledJava = installed;
                // The cache is rebuilt from a fresh quick detect plus the new runtime, so later
                // lookups see it without another scan.
                _session.SetJavaCache(_session.Java.Detect(false).Concat(new[] { installed }).ToList());
                StatusMessage = "Java 安装完成：" + installed.DisplayName;
                StatusText.Text = StatusMessage;
                DetailText.Text = "安装完成，可以直接关闭本窗口；启动器已自动选中该 Java。";
                StartButton.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                StatusMessage = "下载失败：" + ex.Message;
                StatusText.Text = StatusMessage + "（可稍后重试，或手动安装 Adoptium JDK）";
                App.LogLine($"Java {_wantedVersion} 下载失败：{ex}");
                // Re-enabled so the user can retry.
                StartButton.IsEnabled = true;
            }
            finally
            {
                _busy = false;
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
