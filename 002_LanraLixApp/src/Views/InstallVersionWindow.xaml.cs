/*
 * Lets the user pick a game version from the remote release list or by typing, then a mod loader
 * and a shader, and queues the install as a download task. Each change of version, loader or
 * shader starts a refresh that reloads the loader-version and shader-version lists. Loader
 * versions are filtered by a compatibility check against the Java major version chosen for the
 * game version. Two fields coordinate the handlers: _loading silences them while the boxes are
 * filled in code, and the _refreshes counter lets a refresh that was overtaken drop its results.
 * The install button validates the choices, asks before replacing an existing version directory,
 * enqueues the work with DownloadManager and closes the window without waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanraLix.App.Services;
using LanraLix.Core.Launcher;
using MessageBox = System.Windows.MessageBox;

namespace LanraLix.App.Views;

/// <summary>
/// 安装新版本的弹窗。
/// 在线拉取正式版列表，游戏版本/加载器/光影联动刷新；安装任务加入下载队列后关闭弹窗。
/// </summary>
public partial class InstallVersionWindow : Window
{
    /// <summary>
    /// Shared session that supplies the installation service, game root, Java runtimes and the
    /// current version id.
    /// </summary>
    private readonly AppSession _session = AppSession.Current;
    private readonly ModDownloadService _mods = new();
    /// <summary>
    /// True while LoadReleasesAsync fills the boxes, so the TextChanged and SelectionChanged
    /// handlers skip the refreshes that the filling would otherwise trigger.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented once per refresh that has a non-empty version; each refresh compares its own
    /// number with this after every await.
    /// </summary>
    private int _refreshes;
    /// <summary>
    /// Set only when no loader version passed the compatibility check, and appended to the install
    /// error text.
    /// </summary>
    private string? _unsuitableLoaderReason;
    private List<GameVersionInfo> _releases = [];
    /// <summary>
    /// Case-insensitive ids of usable installed versions; it drives the "（已安装）" hint and also gains
    /// ids as installs are queued or finish.
    /// </summary>
    private HashSet<string> _installed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>加入下载队列的版本目录名；取消时为 null。</summary>
    public string? InstalledVersionId { get; private set; }

    public InstallVersionWindow()
    {
        InitializeComponent();
        // Releases are fetched once the window has loaded; LoadReleasesAsync catches its own
        // exceptions, so this async lambda does not throw.
        Loaded += async (_, _) => await LoadReleasesAsync();
        // A TextChanged raised by typing in the version box is handled here, so free input
        // refreshes the dependent lists even when no list item is selected.
        GameVersionBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) =>
        {
            if (!_loading) RefreshDependentLists();
        }));
    }

    private string GameVersion => GameVersionBox.Text.Trim();
    /// <summary>
    /// With nothing selected, this falls back to the no-loader value, and the install then treats
    /// the version as vanilla.
    /// </summary>
    private string SelectedLoader => (LoaderBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? VersionInstallPlan.NoLoader;
    private string SelectedShader => (ShaderBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? VersionInstallPlan.NoShader;

    // ------------------------------------------------------------------
    // 数据刷新
    // ------------------------------------------------------------------

    private async Task LoadReleasesAsync()
    {
        StatusText.Text = "正在获取远程版本列表…";
        try
        {
            var all = await _session.Installation.GetRemoteVersionsAsync();
            // Only entries whose Type is exactly "release" are kept; every other type is dropped
            // from the list.
            _releases = all.Where(v => v.Type == "release").ToList();
            _installed = _session.Installation.GetInstalledVersions(_session.GameRoot)
                .Where(v => v.IsUsable).Select(v => v.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

            _loading = true;
            GameVersionBox.ItemsSource = _releases.Select(v => v.Id).ToList();
            // This preselects the session's current version if it is a non-empty id found among
            // the releases, else the first release, else an empty string when the list is empty.
            GameVersionBox.Text = _session.CurrentVersionId is { Length: > 0 } current
                && _releases.Any(v => v.Id == current)
                    ? current
                    : _releases.FirstOrDefault()?.Id ?? string.Empty;
            // The version name, which becomes the directory name, defaults to the game version id.
            VersionNameBox.Text = GameVersion;
            _loading = false;

            UpdateInstalledHint();
            StatusText.Text = $"共 {_releases.Count} 个正式版可选（也可直接输入版本号）。";
        }
        catch (Exception ex)
        {
            StatusText.Text = "获取版本列表失败：" + ex.Message;
        }
    }

    private void UpdateInstalledHint()
    {
        InstalledHint.Text = _installed.Contains(GameVersion) ? "（已安装）" : string.Empty;
    }

    private void OnGameVersionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // 只有「选中列表项」才采纳；普通输入由 TextChanged 处理。
        if (GameVersionBox.SelectedItem is string selected) GameVersionBox.Text = selected;
        VersionNameBox.Text = GameVersion;
        UpdateInstalledHint();
        RefreshDependentLists();
    }

    private async void OnLoaderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        await RefreshDependentListsAsync();
    }

    private async void OnShaderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        await RefreshDependentListsAsync();
    }

    private void RefreshDependentLists()
    {
        // Fire-and-forget: RefreshDependentListsAsync catches its own exceptions and writes them
        // to StatusText.
        _ = RefreshDependentListsAsync();
    }

    /// <summary>给当前游戏版本挑要用的 Java；没有合适的就返回 null。</summary>
    private JavaRuntime? TargetJava(string gameVersion)
    {
        // It first asks which Java major version the game version needs, then picks the best
        // installed runtime for that version and major.
        var major = JavaRuntimeService.RequiredFeatureVersion(_session.GameRoot, gameVersion);
        return JavaRuntimeService.PickBest(_session.GetJavaRuntimes(), gameVersion, major);
    }

    private static string DescribeJava(JavaRuntime? java, int major)
    {
        // With no runtime and major 17, this reads "Java 17（尚未安装）".
        return java != null ? java.DisplayName : $"Java {major}（尚未安装）";
    }

    private async Task RefreshDependentListsAsync()
    {
        var gameVersion = GameVersion;
        // An empty version leaves both lists untouched and does not take a refresh number.
        if (gameVersion.Length == 0) return;

        // Each refresh takes a number. One that finds a newer number after waiting for a list
        // leaves the boxes to the refresh for the version, loader or shader picked meanwhile.
        var refresh = ++_refreshes;
        try
        {
            var loader = SelectedLoader;
            if (loader == VersionInstallPlan.NoLoader)
            {
                LoaderVersionBox.ItemsSource = null;
                LoaderVersionBox.IsEnabled = false;
            }
            else
            {
                StatusText.Text = $"正在获取 {loader} 适配 {gameVersion} 的版本…";
                // Any loader name other than Forge, NeoForge or Quilt is served from the Fabric
                // loader list.
                IReadOnlyList<string> versions = loader switch
                {
                    "Forge" => await _session.Installation.GetForgeVersionsAsync(gameVersion),
                    "NeoForge" => await _session.Installation.GetNeoForgeVersionsAsync(gameVersion),
                    "Quilt" => await _session.Installation.GetQuiltLoaderVersionsAsync(gameVersion),
                    _ => await _session.Installation.GetFabricLoaderVersionsAsync(gameVersion)
                };
                // A newer refresh started during the fetch, so this one leaves the boxes alone.
                if (refresh != _refreshes) return;

                // 加载器 × 游戏版本（还要看 Java）直接不兼容 → 别让人选，装上就是坏的。
                var java = TargetJava(gameVersion);
                // When no runtime was picked, the check uses the required major version instead of
                // an installed one.
                var javaMajor = java?.MajorVersion
                    ?? JavaRuntimeService.RequiredFeatureVersion(_session.GameRoot, gameVersion);
                var compatible = versions
                    .Where(v => LoaderCompatibility.Check(loader, v, gameVersion, javaMajor).Compatible)
                    .ToList();
                var rejected = versions.Count - compatible.Count;

                // If every version fails, all of them are still listed and the reason from the
                // first one is kept. For example, 10 fetched with 3 failing shows 7 and reports 3
                // hidden; with 10 failing, all 10 are shown.
                IReadOnlyList<string> shown = compatible.Count > 0 ? compatible : versions;
                _unsuitableLoaderReason = compatible.Count > 0
                    ? null
                    : LoaderCompatibility.Check(loader, versions.FirstOrDefault(), gameVersion, javaMajor).Reason;

                LoaderVersionBox.ItemsSource = shown;
                LoaderVersionBox.IsEnabled = shown.Count > 0;
                // The first shown entry is preselected so that install has a loader version
                // without an extra click.
                LoaderVersionBox.SelectedIndex = shown.Count > 0 ? 0 : -1;
                StatusText.Text = shown.Count == 0
                    ? $"{gameVersion} 没有可用的 {loader} 版本。"
                    : rejected > 0
                        ? $"{loader} 适配 {gameVersion} 的版本 {shown.Count} 个，已隐藏 {rejected} 个在当前 "
                          + DescribeJava(java, javaMajor) + " 下会崩的版本。"
                        : $"{loader} 适配 {gameVersion} 的版本 {shown.Count} 个。（当前 " + DescribeJava(java, javaMajor) + "，都可用）";
            }

            var shader = SelectedShader;
            if (shader == VersionInstallPlan.NoShader)
            {
                ShaderVersionBox.ItemsSource = null;
                ShaderVersionBox.IsEnabled = false;
            }
            else if (shader == "Iris")
            {
                // The Iris project is queried with the chosen loader only for Fabric or NeoForge;
                // for Forge or Quilt, Fabric builds are listed and the status text adds a warning.
                var irisLoader = loader is "Fabric" or "NeoForge" ? loader : "Fabric";
                var versions = await _mods.GetProjectVersionsAsync("iris", gameVersion, irisLoader);
                if (refresh != _refreshes) return;
                ShaderVersionBox.ItemsSource = versions;
                ShaderVersionBox.IsEnabled = versions.Count > 0;
                ShaderVersionBox.SelectedIndex = versions.Count > 0 ? 0 : -1;
                StatusText.Text = versions.Count == 0
                    ? $"Iris 没有适配 {gameVersion} 的版本。"
                    : $"Iris 适配 {gameVersion}（{irisLoader}）的版本 {versions.Count} 个。"
                      + (loader is "Fabric" or "NeoForge" ? string.Empty : " 注意：Iris 需要 Fabric 或 NeoForge，当前加载器不是这两个。");
            }
            else // OptiFine：按版本自动匹配官网下载
            {
                // OptiFine has no list to fetch; a single placeholder entry stands in as the
                // selection.
                ShaderVersionBox.ItemsSource = new[] { "自动匹配官网最新" };
                ShaderVersionBox.IsEnabled = true;
                ShaderVersionBox.SelectedIndex = 0;
                StatusText.Text = $"OptiFine 将按 {gameVersion} 从官网自动匹配并下载（安装需手动运行一次安装器）。";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "获取可用版本失败：" + ex.Message;
        }
    }

    // ------------------------------------------------------------------
    // 安装
    // ------------------------------------------------------------------

    private void OnInstall(object sender, RoutedEventArgs e)
    {
        var gameVersion = GameVersion;
        var targetName = VersionNameBox.Text.Trim();
        if (gameVersion.Length == 0) { StatusText.Text = "请选择或输入游戏版本。"; return; }
        if (targetName.Length == 0) { StatusText.Text = "请填写版本名（将作为版本目录名）。"; return; }

        // The target directory is <game root>/versions/<version name>, and its existence triggers
        // the overwrite prompt.
        var existing = System.IO.Path.Combine(System.IO.Path.Combine(_session.GameRoot, "versions"), targetName);
        var overwrite = false;
        if (System.IO.Directory.Exists(existing))
        {
            overwrite = MessageWindow.Confirm(this, "版本已存在",
                $"版本目录「{targetName}」已经存在。\n\n"
                + "是否删除它并重新安装？（原有该版本的存档/模组会一起被删除）\n\n"
                + "只想换个名字的话请点「取消」，然后修改上面的「版本名」。",
                "删除并重装", "取消");
            // Declining leaves everything as it was and asks for a different name; accepting sets
            // Overwrite on the install plan.
            if (!overwrite)
            {
                StatusText.Text = $"请修改版本名后再安装（当前「{targetName}」已存在）。";
                return;
            }
        }

        var loader = SelectedLoader;
        var shader = SelectedShader;
        var loaderVersion = LoaderVersionBox.SelectedItem as string;
        if (loader != VersionInstallPlan.NoLoader && string.IsNullOrWhiteSpace(loaderVersion))
        { StatusText.Text = $"请选择 {loader} 的版本。"; return; }

        // 装上也跑不起来的组合直接拦住。
        if (loader != VersionInstallPlan.NoLoader && loaderVersion is { Length: > 0 })
        {
            // When all loader versions failed the check, the list still offers them, so this same
            // check blocks an install that would not run.
            var javaMajor = TargetJava(gameVersion)?.MajorVersion
                ?? JavaRuntimeService.RequiredFeatureVersion(_session.GameRoot, gameVersion);
            var (ok, reason) = LoaderCompatibility.Check(loader, loaderVersion, gameVersion, javaMajor);
            if (!ok)
            {
                StatusText.Text = $"这个组合装上也跑不起来：{reason}。\n请换一个 {loader} 版本，或到「设置 → 版本与运行时维护」把该版本的 Java 换成合适的。"
                    + (string.IsNullOrEmpty(_unsuitableLoaderReason) ? string.Empty : "\n（" + _unsuitableLoaderReason + "）");
                return;
            }
        }

        // The game step is always first, followed by optional loader and shader steps. The same
        // list is passed to InstallAsync along with progress and the cancellation token.
        var steps = new List<DownloadStep>
        {
            new(DownloadCategory.游戏本体, "游戏本体 " + gameVersion)
        };
        if (loader != VersionInstallPlan.NoLoader) steps.Add(new DownloadStep(DownloadCategory.模组加载器, $"{loader} {loaderVersion}"));
        if (shader != VersionInstallPlan.NoShader) steps.Add(new DownloadStep(DownloadCategory.光影, shader));

        var loaderText = loader == VersionInstallPlan.NoLoader ? "原版" : $"{loader} {loaderVersion}";
        var shaderText = shader == VersionInstallPlan.NoShader ? "无光影" : shader;
        // The title reads, for example, "<version>（原版 · 无光影）→ <name>" for a vanilla install with
        // no shader.
        var task = new DownloadTask($"{gameVersion}（{loaderText} · {shaderText}）→ {targetName}", steps);

        // This delegate runs later inside the download manager, after the window has closed, and
        // uses the values captured here.
        DownloadManager.Current.Enqueue(task, async (progress, token) =>
        {
            var (ok, message, runId) = await VersionInstallService.InstallAsync(
                new VersionInstallPlan(gameVersion, targetName, loader, loaderVersion, shader)
                {
                    Overwrite = overwrite,
                },
                steps, progress, token);
            // 安装成功后记下实际的版本目录名
            if (ok && !string.IsNullOrWhiteSpace(runId))
                _installed.Add(runId);
            return (ok, message);
        });

        // The caller learns the queued name right away; the install itself may still fail later in
        // the queue.
        InstalledVersionId = targetName;
        _installed.Add(targetName);
        StatusText.Text = "已加入下载队列，可在「资源下载」页或右下角悬浮按钮查看进度。";
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while a mouse button is pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
