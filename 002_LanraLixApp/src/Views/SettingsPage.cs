/*
 * Loads the session's saved settings into the page's controls, lets the user choose a game version
 * and a Java runtime, runs maintenance actions and writes edited values back on save. Controls are
 * filled while suppression flags are set, so selection events raised by that filling do not write
 * back into the shared AppSession. Version and Java choices, saving and each maintenance action
 * update AppSession and then raise LauncherReloadRequested so a subscriber can re-read it. The
 * theme is saved and applied the moment it changes. The other fields are stored only when OnSave
 * runs.
 */
namespace LanraLix.App.Views;

public partial class SettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set while the version and Java boxes are refilled in code, so OnVersionPicked and
    /// OnJavaPicked ignore those SelectionChanged events. Without it, each refill would overwrite
    /// session state and raise LauncherReloadRequested.
    /// </summary>
    private bool _suppressPick;
    private readonly LanraLix.App.Services.AppSession _session = LanraLix.App.Services.AppSession.Current;
    /// <summary>
    /// Keeps OnThemeChanged from saving and reapplying the theme while Reload sets ThemeBox from
    /// the stored value.
    /// </summary>
    private bool _suppressTheme;
    /// <summary>
    /// Stops OnMaintenance from starting a second action while one is still awaited. The finally
    /// block clears it, and the dialog branches clear it before opening their window.
    /// </summary>
    private bool _busy;

    public SettingsPage()
    {
        this.InitializeComponent();
        // Reload runs on every Loaded event, not just once, so the controls show the current
        // session values each time the page is loaded.
        this.Loaded += delegate { this.Reload(); };
    }

    /// <summary>
    /// Raised after the current version, the current Java, the saved settings or a maintenance
    /// action has changed. Nothing happens if there is no subscriber.
    /// </summary>
    public event System.Action LauncherReloadRequested;

    public void Reload()
    {
        this._suppressPick = true;
        this.GameDirBox.Text = this._session.Settings.ResolveGameDirectory();
        this.MirrorBox.IsChecked = this._session.Settings.UseMirror;
        this.QueryBox.IsChecked = this._session.Settings.EnableQuery;
        this.CacheBox.Text = this._session.Settings.CacheSeconds.ToString();
        this.MemoryBox.Text = this._session.Settings.MaxMemoryMb.ToString();
        // Setting the slider can fire OnMemorySliderChanged, which rewrites MemoryBox with a
        // multiple of 128. A stored 3000 gives 3000/128 = 23.44, which rounds to 23, so the box
        // shows 2944.
        this.ConfigureMemorySlider();
        this.IsolationBox.IsChecked = this._session.Settings.VersionIsolation;
        this.TrayAfterLaunchBox.IsChecked = this._session.Settings.TrayAfterLaunch;
        this.TrayOnCloseBox.IsChecked = this._session.Settings.TrayOnClose;
        this.ServerAddressBox.Text = this._session.Settings.DefaultServerAddress ?? string.Empty;
        this._suppressTheme = true;
        // Index 0 is Light and also covers any unknown mode, 1 is Dark and 2 is System. This
        // mapping must stay the same as the one in OnThemeChanged.
        this.ThemeBox.SelectedIndex = this._session.Settings.ThemeMode switch
        {
            LanraLix.App.Services.ThemeManager.Dark => 1,
            LanraLix.App.Services.ThemeManager.System => 2,
            _ => 0,
        };
        this._suppressTheme = false;
        this._suppressPick = false;
        // The version list is refreshed before the Java list. RefreshVersionList may set
        // CurrentVersionId to the first usable version, and the Java requirement is read from that
        // id.
        this.RefreshVersionList();
        this.RefreshJavaList();
        this.RefreshCatalogStatus();
    }

    private void OnThemeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns early while the box is not yet assigned, so nothing is saved before the page is
        // built.
        if (this._suppressTheme || this.ThemeBox == null)
            return;
        this._session.Settings.ThemeMode = this.ThemeBox.SelectedIndex switch
        {
            1 => LanraLix.App.Services.ThemeManager.Dark,
            2 => LanraLix.App.Services.ThemeManager.System,
            _ => LanraLix.App.Services.ThemeManager.Light,
        };
        // The theme is saved at once here, not through OnSave, so it takes effect without pressing
        // save.
        this._session.Settings.Save();
        LanraLix.App.Services.ThemeManager.Apply(this._session.Settings.ThemeMode);
    }

    private void RefreshCatalogStatus()
    {
        LanraLix.App.Services.RemoteCatalogService remoteCatalog = this._session.RemoteCatalog;
        LanraLix.App.Services.CatalogStore catalog = this._session.Catalog;
        string lastUpdated;
        // A missing timestamp means the catalog has never been updated successfully, so
        // placeholder text is shown instead of a date.
        if (!catalog.LastUpdatedAt.HasValue)
        {
            lastUpdated = "（还没成功更新过）";
        }
        else
        {
            lastUpdated = catalog.LastUpdatedAt.GetValueOrDefault().ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
        this.CatalogStatus.Text = $"当前数据版本：revision {catalog.Revision}（{catalog.LoadEntries().Count} 条）\n" + "上次更新时间：" + lastUpdated + "\n最近一次检查：" + remoteCatalog.LastCheckMessage;
    }

    private async void OnRefreshCatalog(object sender, System.Windows.RoutedEventArgs e)
    {
        this.CatalogStatus.Text = "正在向服务端请求最新列表…";
        try
        {
            // On success, and only if the page is hosted in a MainWindow, that window reloads its
            // server list from the cache. On an exception the error text stays on screen, because
            // the return skips RefreshCatalogStatus.
            await this._session.RemoteCatalog.CheckAsync(force: true, default(System.Threading.CancellationToken));
            (System.Windows.Window.GetWindow(this) as MainWindow)?.ReloadServersFromCache();
        }
        catch (System.Exception ex)
        {
            this.CatalogStatus.Text = "刷新失败：" + ex.Message;
            return;
        }
        this.RefreshCatalogStatus();
    }

    private void ConfigureMemorySlider()
    {
        // Converts bytes to whole megabytes. Any reading below 1024 MB is replaced by 8192, so the
        // slider always has a usable range.
        int availableMb = (int)(LanraLix.Core.Compat.NetCompat.AvailableMemoryBytes() / 1024 / 1024);
        if (availableMb < 1024)
        {
            availableMb = 8192;
        }
        // Rounds the maximum down to a multiple of 128, with 128 as the floor. For 15990 MB,
        // 15990/128 = 124, so the maximum is 124 × 128 = 15872.
        int maxMb = System.Math.Max(128, availableMb / 128 * 128);
        this.MemorySlider.Minimum = 128.0;
        this.MemorySlider.Maximum = maxMb;
        // A stored value above the machine's limit is shown at the slider's maximum. The saved
        // setting itself is not changed here.
        this.MemorySlider.Value = LanraLix.Core.Compat.NetCompat.Clamp(this._session.Settings.MaxMemoryMb, 128, maxMb);
        this.MemoryRangeText.Text = $"可拖动设置：128 MB ～ {maxMb} MB（本机物理内存 {availableMb} MB，步进 128 MB）";
    }

    private void OnMemorySliderChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (this.MemoryBox == null)
            return;
        // Snaps the slider value to a 128 MB step. 1000 gives 7.81, which rounds to 8, so the box
        // shows 1024. Math.Round rounds midpoints to even, so 320 (2.5 steps) becomes 256.
        this.MemoryBox.Text = ((int)System.Math.Round(e.NewValue / 128.0) * 128).ToString();
    }

    private void OnMemoryTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Only whole numbers move the slider, and they are clamped to its range. If the slider's
        // value changes, OnMemorySliderChanged writes the snapped value back into the box.
        if (this.MemorySlider != null && int.TryParse(this.MemoryBox.Text?.Trim(), out var value))
        {
            this.MemorySlider.Value = LanraLix.Core.Compat.NetCompat.Clamp(value, this.MemorySlider.Minimum, this.MemorySlider.Maximum);
        }
    }

    private void RefreshVersionList()
    {
        // The full installed list, incomplete entries included, is kept so
        // ShowIncompleteVersionsHint can report the entries that are not usable.
        System.Collections.Generic.IReadOnlyList<LanraLix.Core.Launcher.GameVersionInfo> installedVersions = this._session.Installation.GetInstalledVersions(this._session.GameRoot);
        System.Collections.Generic.List<LanraLix.Core.Launcher.GameVersionInfo> list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(installedVersions, (LanraLix.Core.Launcher.GameVersionInfo v) => v.IsUsable));
        this._suppressPick = true;
        this.VersionBox.ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(list, (LanraLix.Core.Launcher.GameVersionInfo v) => v.Id));
        // Selection is by id string. If the session's current id is not among the usable versions,
        // nothing is selected and the first version becomes current. With no usable versions,
        // CurrentVersionId is left unchanged.
        this.VersionBox.SelectedItem = this._session.CurrentVersionId;
        if (this.VersionBox.SelectedIndex < 0 && list.Count > 0)
        {
            this.VersionBox.SelectedIndex = 0;
            this._session.CurrentVersionId = list[0].Id;
        }
        this._suppressPick = false;
        this.ShowIncompleteVersionsHint(installedVersions);
    }

    private void ShowIncompleteVersionsHint(System.Collections.Generic.IReadOnlyList<LanraLix.Core.Launcher.GameVersionInfo> installed)
    {
        // Shows a hint only for entries that are not usable, and collapses the hint when there are
        // none.
        System.Collections.Generic.List<LanraLix.Core.Launcher.GameVersionInfo> list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(installed, (LanraLix.Core.Launcher.GameVersionInfo v) => !v.IsUsable));
        if (list.Count == 0)
        {
            if (this.IncompleteVersionsText != null)
            {
                this.IncompleteVersionsText.Visibility = System.Windows.Visibility.Collapsed;
            }
            return;
        }
        string ids = string.Join("、", System.Linq.Enumerable.Select(list, (LanraLix.Core.Launcher.GameVersionInfo v) => v.Id));
        // The advice at the end of the hint depends on whether this edition allows version
        // downloads.
        this.IncompleteVersionsText.Text = $"检测到 {list.Count} 个不完整的版本目录（缺少版本 JSON，无法启动，也不会出现在版本列表里）：" + ids + (LanraLix.App.Services.AppEdition.AllowsVersionDownload ? "。如果是手动放进去的 OptiFine 安装器，请用「安装版本…」重新安装光影。" : "。本版本不下载游戏版本，请用官方启动器补齐这些版本。");
        this.IncompleteVersionsText.Visibility = System.Windows.Visibility.Visible;
    }

    private void RefreshJavaList()
    {
        // Previously chosen runtimes are restored before the runtime list is read.
        this._session.EnsureJavaRestored();
        System.Collections.Generic.List<LanraLix.Core.Launcher.JavaRuntime> list = System.Linq.Enumerable.ToList(this._session.GetJavaRuntimes(false));
        string gameVersionId = this._session.CurrentVersionId ?? string.Empty;
        // A missing current version is passed as an empty id, and the requirement is computed for
        // that.
        int required = LanraLix.Core.Launcher.JavaRuntimeService.RequiredFeatureVersion(this._session.GameRoot, gameVersionId);
        bool allowsNewer = LanraLix.Core.Launcher.JavaRuntimeService.AllowsNewerJava(gameVersionId);
        this._suppressPick = true;
        // Each entry is annotated against the requirements of the current version.
        this.JavaBox.ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(list, (LanraLix.Core.Launcher.JavaRuntime j) => JavaChoiceText(j, allowsNewer, required)));
        // The current runtime is matched by JavaPath, ignoring case, not by object identity. -1
        // means it is not in the list.
        int selectedIndex = ((this._session.CurrentJava != null) ? list.FindIndex((LanraLix.Core.Launcher.JavaRuntime j) => string.Equals(j.JavaPath, this._session.CurrentJava.JavaPath, System.StringComparison.OrdinalIgnoreCase)) : (-1));
        if (selectedIndex < 0 && list.Count > 0)
        {
            // If PickBest returns null, or a runtime that is not in this list, the first entry is
            // used.
            LanraLix.Core.Launcher.JavaRuntime best = LanraLix.Core.Launcher.JavaRuntimeService.PickBest(list, gameVersionId, required);
            selectedIndex = ((best != null) ? list.IndexOf(best) : 0);
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }
        }
        this.JavaBox.SelectedIndex = selectedIndex;
        // selectedIndex stays -1 only when the list is empty, and then CurrentJava is left unchanged.
        if (selectedIndex >= 0)
        {
            // CurrentJava is replaced by the list's own instance even when the path already
            // matched.
            this._session.CurrentJava = list[selectedIndex];
        }
        this._suppressPick = false;
        LanraLix.Core.Launcher.JavaRuntime selected = ((selectedIndex >= 0 && selectedIndex < list.Count) ? list[selectedIndex] : null);
        // Old versions accept only Java 8. Newer versions state whether the major version matches
        // the required one, is lower, or is a higher one that will be used. With no runtime at
        // all, the user is pointed to the download button.
        this.JavaHintText.Text = ((selected != null) ? ((!allowsNewer) ? ((selected.MajorVersion == 8) ? (gameVersionId + " 属于老版本（1.13 之前），只能用 Java 8（Java 9+ 会启动失败）；当前选择满足要求。") : $"{gameVersionId} 属于老版本（1.13 之前），只能用 Java 8（Java 9+ 会启动失败）；当前选的是 Java {selected.MajorVersion}，" + "点「下载适配 Java」会自动装 Java 8。") : ((selected.MajorVersion == required) ? $"{gameVersionId} 官方要求 Java {required}（读自版本 JSON）；当前选择正好匹配。" : ((selected.MajorVersion < required) ? $"{gameVersionId} 官方要求 Java {required}（读自版本 JSON）；当前选的 Java {selected.MajorVersion} 低于要求，启动时会自动改用合适的 Java。" : $"{gameVersionId} 官方要求 Java {required}（读自版本 JSON）；" + $"将用 Java {selected.MajorVersion} 启动（1.13 以后允许用更高的 Java，不必再下一份）。"))) : (allowsNewer ? $"{gameVersionId} 需要 Java {required}（读自版本 JSON），但本机还没有可用的 Java；点「下载适配 Java」会自动装齐。" : (gameVersionId + " 属于老版本（1.13 之前），只能用 Java 8；本机还没有 Java 8，点「下载适配 Java」会自动装齐。")));
    }

    /// <summary>
    /// Adds a suffix to a runtime's label. When only Java 8 is allowed, any other major version is
    /// marked as not applicable. Otherwise a version below the required one is marked, so with
    /// required 17, Java 11 gets the suffix and Java 21 does not.
    /// </summary>
    private static string JavaChoiceText(LanraLix.Core.Launcher.JavaRuntime java, bool allowsNewer, int required)
    {
        string text = java.DisplayName + " · " + java.JavaPath;
        if (!allowsNewer && java.MajorVersion != 8)
        {
            return text + "（该版本必须 Java 8，不适用）";
        }
        if (!allowsNewer || java.MajorVersion >= required)
        {
            return text;
        }
        return text + $"（低于要求的 Java {required}）";
    }

    private void OnVersionPicked(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores suppressed events and any selection that is not a string, such as a cleared
        // selection.
        if (this._suppressPick || !(this.VersionBox.SelectedItem is string versionId))
        {
            return;
        }
        this._session.CurrentVersionId = versionId;
        // The Java list is rebuilt because the required Java version depends on the newly chosen
        // game version.
        this.RefreshJavaList();
        this.LauncherReloadRequested?.Invoke();
    }

    private void OnJavaPicked(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (this._suppressPick)
        {
            return;
        }
        // Indexes a fresh query by JavaBox.SelectedIndex, so this relies on GetJavaRuntimes(false)
        // returning runtimes in the same order as when the box was filled.
        System.Collections.Generic.List<LanraLix.Core.Launcher.JavaRuntime> list = System.Linq.Enumerable.ToList(this._session.GetJavaRuntimes(false));
        if (this.JavaBox.SelectedIndex >= 0 && this.JavaBox.SelectedIndex < list.Count)
        {
            this._session.CurrentJava = list[this.JavaBox.SelectedIndex];
            this.LauncherReloadRequested?.Invoke();
        }
    }

    private async void OnMaintenance(object sender, System.Windows.RoutedEventArgs e)
    {
        // The sender's Tag string selects the action. A tag that matches no case does nothing, but
        // still raises LauncherReloadRequested.
        if (this._busy || !((sender as System.Windows.FrameworkElement)?.Tag is string tag))
        {
            return;
        }
        this._busy = true;
        // Actions that open their own window hide the page's progress indicator. The others show
        // it until the finally block collapses it.
        bool opensDialog = tag == "install" || tag == "mods" || tag == "javadetect" || tag == "javadownload" || tag == "verify";
        this.MaintenanceProgress.Visibility = (opensDialog ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
        try
        {
            switch (tag)
            {
                case "refresh":
                    {
                        System.Collections.Generic.IReadOnlyList<LanraLix.Core.Launcher.GameVersionInfo> source = this._session.Installation.GetInstalledVersions(this._session.GameRoot);
                        // The same list as at start: usable versions only, and a missing current
                        // version is replaced by the first one in the session as well.
                        this.RefreshVersionList();
                        // The count includes incomplete version folders, while the version box
                        // lists only usable ones.
                        this.MaintenanceStatus.Text = (LanraLix.App.Services.AppEdition.AllowsVersionDownload ? $"已刷新：本机已安装 {source.Count} 个版本（安装新版本请点「安装版本…」）。" : $"已刷新：本机已安装 {source.Count} 个版本（本版本不下载游戏版本，请用官方启动器安装）。");
                        break;
                    }
                case "install":
                    if (!LanraLix.App.Services.AppEdition.AllowsVersionDownload)
                    {
                        this.MaintenanceStatus.Text = "本版本不提供游戏版本下载，请先用官方启动器安装。";
                        break;
                    }
                    {
                        // _busy is cleared before the modal window opens, so the re-entry guard
                        // does not hold while the window is open.
                        this._busy = false;
                        InstallVersionWindow installVersionWindow = new InstallVersionWindow
                        {
                            Owner = System.Windows.Window.GetWindow(this)
                        };
                        installVersionWindow.ShowDialog();
                        this.MaintenanceStatus.Text = ((installVersionWindow.InstalledVersionId != null) ? ("已安装：" + installVersionWindow.InstalledVersionId) : "已关闭安装窗口。");
                        string installedVersionId = installVersionWindow.InstalledVersionId;
                        if (installedVersionId != null)
                        {
                            // A newly installed version becomes current before the refresh, so
                            // RefreshVersionList selects it.
                            this._session.CurrentVersionId = installedVersionId;
                        }
                        this.RefreshVersionList();
                        break;
                    }
                case "mods":
                    this._busy = false;
                    new ModDownloadWindow
                    {
                        Owner = System.Windows.Window.GetWindow(this)
                    }.ShowDialog();
                    this.MaintenanceStatus.Text = "已关闭模组下载窗口。";
                    break;
                case "modpack":
                    {
                        Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
                        {
                            Title = "选择整合包压缩包",
                            Filter = "整合包 (*.zip;*.mrpack)|*.zip;*.mrpack|所有文件 (*.*)|*.*"
                        };
                        // Cancelling returns from inside the try. The finally block still runs,
                        // but LauncherReloadRequested is not raised.
                        if (!openFileDialog.ShowDialog().GetValueOrDefault())
                            return;
                        this.MaintenanceStatus.Text = "正在安装整合包…";
                        System.Collections.Generic.List<LanraLix.App.Services.DownloadStep> steps = new System.Collections.Generic.List<LanraLix.App.Services.DownloadStep>
                        {
                            new LanraLix.App.Services.DownloadStep(LanraLix.App.Services.DownloadCategory.游戏本体, "整合包")
                        };
                        // The only step is marked as downloading before the task is queued.
                        steps[0].Status = LanraLix.App.Services.DownloadStatus.下载中;
                        LanraLix.App.Services.DownloadTask task = new LanraLix.App.Services.DownloadTask("整合包：" + System.IO.Path.GetFileName(openFileDialog.FileName), steps);
                        // DownloadManager supplies the progress reporter and the cancellation
                        // token. The delegate reports the installer's success flag and message as
                        // the task's result.
                        LanraLix.App.Services.DownloadManager.Current.Enqueue(task, async (progress, token) =>
                        {
                            // Passes the edition's download permission through to the installer.
                            LanraLix.Core.Launcher.ModpackInstallResult result = await this._session.Modpacks.InstallAsync(openFileDialog.FileName, this._session.GameRoot, null, null, progress, token, LanraLix.App.Services.AppEdition.AllowsVersionDownload);
                            return (result.Success, result.Message);
                        });
                        this.MaintenanceStatus.Text = "已在「资源下载」里开始安装整合包…";
                        // _busy stays true until the install finishes, so other maintenance
                        // actions are refused while it is running.
                        bool installed = await task.Completion;
                        this.MaintenanceStatus.Text = (installed ? "整合包安装完成（明细见「资源下载」）。" : "整合包安装失败或被取消，详情见「资源下载」。");
                        this.RefreshVersionList();
                        break;
                    }
                case "javadetect":
                    new JavaSearchWindow
                    {
                        Owner = System.Windows.Window.GetWindow(this)
                    }.ShowDialog();
                    this.RefreshJavaList();
                    // The count is taken from the refreshed JavaBox, one item per listed runtime.
                    this.MaintenanceStatus.Text = $"Java 检测完成，共 {this.JavaBox.Items.Count} 个可用运行时。";
                    break;
                case "javadownload":
                    {
                        // The download window gets the Java version required by the current game
                        // version, computed with an empty id when none is set.
                        JavaDownloadWindow javaDownloadWindow = new JavaDownloadWindow(LanraLix.Core.Launcher.JavaRuntimeService.RequiredFeatureVersion(this._session.GameRoot, this._session.CurrentVersionId ?? string.Empty), this._session.CurrentVersionId ?? string.Empty)
                        {
                            Owner = System.Windows.Window.GetWindow(this)
                        };
                        javaDownloadWindow.ShowDialog();
                        LanraLix.Core.Launcher.JavaRuntime installedJava = javaDownloadWindow.InstalledJava;
                        if (installedJava != null)
                        {
                            // The downloaded runtime is made current first, so RefreshJavaList
                            // finds it by path and selects it.
                            this._session.CurrentJava = installedJava;
                            this.RefreshJavaList();
                        }
                        this.MaintenanceStatus.Text = javaDownloadWindow.StatusMessage;
                        break;
                    }
                case "openfolder":
                    // The game folder is created before the shell opens it, so a fresh setup still
                    // gets a folder window.
                    System.IO.Directory.CreateDirectory(this._session.GameRoot);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this._session.GameRoot)
                    {
                        UseShellExecute = true
                    });
                    break;
                case "verify":
                    new IntegrityCheckWindow(this._session.CurrentVersionId)
                    {
                        Owner = System.Windows.Window.GetWindow(this)
                    }.ShowDialog();
                    this.MaintenanceStatus.Text = "完整性检查窗口已关闭。";
                    break;
            }
            // Reached after every case that neither threw nor returned early.
            this.LauncherReloadRequested?.Invoke();
        }
        catch (System.Exception ex)
        {
            // The exception's message is shown on the page. The finally block still resets _busy
            // and the progress indicator.
            this.MaintenanceStatus.Text = "操作失败：" + ex.Message;
        }
        finally
        {
            this._busy = false;
            this.MaintenanceProgress.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void OnBrowseGameDir(object sender, System.Windows.RoutedEventArgs e)
    {
        // A null result leaves the box unchanged. The chosen folder is stored only when OnSave
        // runs.
        string folder = FolderPicker.PickFolder(System.Windows.Window.GetWindow(this), "选择 .minecraft 目录", this.GameDirBox.Text);
        if (folder != null)
        {
            this.GameDirBox.Text = folder;
        }
    }

    private void OnSave(object sender, System.Windows.RoutedEventArgs e)
    {
        // Rejects the whole save if the cache duration is not an integer of at least 5, so nothing
        // below it is written.
        if (!int.TryParse(this.CacheBox.Text.Trim(), out var cacheSeconds) || cacheSeconds < 5)
        {
            this.SaveStatus.Text = "缓存时长需要是不小于 5 的整数";
            return;
        }
        // Unparsable memory is reset to 4096, not rejected; a value below 512 MB, which the
        // slider allows from 128, is raised to 512. The box shows the value that is saved.
        if (!int.TryParse(this.MemoryBox.Text.Trim(), out var memoryMb) || memoryMb < 512)
        {
            memoryMb = memoryMb > 0 ? 512 : 4096;
            this.MemoryBox.Text = memoryMb.ToString();
        }
        // A blank directory is stored as null, not as an empty string.
        this._session.Settings.GameDirectory = (string.IsNullOrWhiteSpace(this.GameDirBox.Text) ? null : this.GameDirBox.Text.Trim());
        this._session.Settings.UseMirror = this.MirrorBox.IsChecked == true;
        this._session.Settings.EnableQuery = this.QueryBox.IsChecked == true;
        this._session.Settings.CacheSeconds = cacheSeconds;
        this._session.Settings.MaxMemoryMb = memoryMb;
        this._session.Settings.VersionIsolation = this.IsolationBox.IsChecked == true;
        this._session.Settings.TrayAfterLaunch = this.TrayAfterLaunchBox.IsChecked == true;
        this._session.Settings.TrayOnClose = this.TrayOnCloseBox.IsChecked == true;
        this._session.Settings.DefaultServerAddress = (string.IsNullOrWhiteSpace(this.ServerAddressBox.Text) ? null : this.ServerAddressBox.Text.Trim());
        this._session.Settings.Save();
        // After saving, the installation's download source is switched to match the mirror
        // setting.
        this._session.Installation.SetDownloadSource(this._session.Settings.UseMirror);
        this.SaveStatus.Text = "已保存";
        this.LauncherReloadRequested?.Invoke();
    }

    private void OnSubmitServer(object sender, System.Windows.RoutedEventArgs e)
    {
        // Because the relative part starts with a slash, it replaces the whole path of
        // CatalogEndpoint. A base whose path is /api/catalog resolves to the same host with the
        // path /advertiser/.
        var advertiserUrl = new System.Uri(new System.Uri(this._session.Settings.CatalogEndpoint), "/advertiser/").ToString();
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(advertiserUrl) { UseShellExecute = true });
            this.CatalogStatus.Text = "已打开官网「服主入口」：注册/登录后即可在服主后台提交新服务器，审核通过后出现在列表里。";
        }
        catch (System.Exception ex)
        {
            // The address is included in the message so the user can open it by hand.
            this.CatalogStatus.Text = "打开浏览器失败：" + ex.Message + "（地址：" + advertiserUrl + "）";
        }
    }
}
