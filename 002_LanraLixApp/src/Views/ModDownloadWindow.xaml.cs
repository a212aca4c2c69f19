/*
 * Lets the user search for mods or shader packs and queue a download into the folder of a chosen
 * installed version. On Loaded, the target list is filled with usable installed versions. Search
 * works out the loader from the selected version's json and passes version, loader and kind to
 * ModDownloadService. Download captures the same values and hands the actual work to the shared
 * DownloadManager queue. The _busy flag is shared by search and download so a second click is
 * ignored while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanraLix.App.Services;
using LanraLix.Core.Compat;
using LanraLix.Core.Launcher;
using LanraLix.Core.Protocol;

namespace LanraLix.App.Views;

/// <summary>
/// 模组下载：搜索 Mod，选好目标版本后一键下载到该版本的 mods 文件夹。
/// 这是「联机社区」的闭环——服主发服务器地址，玩家自己就能搜到并装上对应的 Mod。
/// </summary>
public partial class ModDownloadWindow : Window
{
    private readonly AppSession _session = AppSession.Current;
    private readonly ModDownloadService _mods = new();
    private bool _busy;

    public ModDownloadWindow()
    {
        InitializeComponent();
        // Filling the target list waits for Loaded so the version box exists and the session is
        // read when the window actually shows.
        Loaded += (_, _) => LoadTargets();
    }

    private void LoadTargets()
    {
        // Only versions marked usable are offered, so a broken install cannot be picked as a
        // target.
        var versions = _session.Installation.GetInstalledVersions(_session.GameRoot)
            .Where(v => v.IsUsable)
            .Select(v => v.Id)
            .ToList();
        TargetVersionBox.ItemsSource = versions;
        if (versions.Count > 0)
        {
            // With no current version, IndexOf(string.Empty) gives -1 and the first entry is
            // selected instead.
            var index = versions.IndexOf(_session.CurrentVersionId ?? string.Empty);
            TargetVersionBox.SelectedIndex = index >= 0 ? index : 0;
        }

        StatusText.Text = versions.Count == 0
            ? "本机还没有已安装的版本，请先到「安装版本…」装一个。"
            : $"目标版本共 {versions.Count} 个。";
    }

    private string? TargetVersion => TargetVersionBox.SelectedItem as string;

    /// <summary>
    /// The kind is decided by the visible combo item text: only the shader-pack label maps to
    /// "shader", and anything else, including no selection, counts as "mod".
    /// </summary>
    private string ProjectType => (KindBox.SelectedItem as ComboBoxItem)?.Content?.ToString() == "光影包" ? "shader" : "mod";

    /// <summary>按项目类型解析放置目录：模组→mods/，光影包→shaderpacks/。</summary>
    private string ResolveModsDirectory(string versionId)
    {
        var folder = ProjectType == "shader" ? "shaderpacks" : "mods";
        // With version isolation on, version "1.20" gives GameRoot/versions/1.20/mods (or
        // shaderpacks); with it off, the folder sits directly under GameRoot.
        return _session.Settings.VersionIsolation
            ? System.IO.Path.Combine(_session.GameRoot, "versions", versionId, folder)
            : System.IO.Path.Combine(_session.GameRoot, folder);
    }

    /// <summary>读目标版本的 json，推断加载器——装错加载器的 Mod 会直接启动崩溃，是最常见的踩坑。</summary>
    private string ResolveLoader(string versionId)
    {
        try
        {
            var json = System.IO.Path.Combine(_session.GameRoot, "versions", versionId, $"{versionId}.json");
            if (System.IO.File.Exists(json))
            {
                var content = System.IO.File.ReadAllText(json);
                // Checks run in order and the first match wins, so a json mentioning several
                // loader packages is labelled by the earliest check. The version-id fallbacks are
                // only reached when the json file exists.
                if (NetCompat.Contains(content, "net.neoforged", StringComparison.OrdinalIgnoreCase)) return "NeoForge";
                if (NetCompat.Contains(content, "net.minecraftforge", StringComparison.OrdinalIgnoreCase) ||
                    NetCompat.Contains(versionId, "forge", StringComparison.OrdinalIgnoreCase)) return "Forge";
                if (NetCompat.Contains(content, "net.fabricmc", StringComparison.OrdinalIgnoreCase) ||
                    NetCompat.Contains(versionId, "fabric", StringComparison.OrdinalIgnoreCase)) return "Fabric";
            }
        }
        catch (Exception)
        {
            // 读不到就当原版
        }

        // This fallback label is returned both when no check matches and when reading the file
        // fails.
        return "原版";
    }

    private async void OnSearch(object sender, RoutedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        // An empty query is rejected before the busy check, so the hint appears even during a
        // running search.
        if (query.Length == 0) { StatusText.Text = "请输入要搜索的模组名称。"; return; }
        if (_busy) return;

        _busy = true;
        StatusText.Text = $"正在搜索「{query}」…";
        try
        {
            var version = TargetVersion;
            // With no target version, both version and loader are passed as null.
            var loader = version is null ? null : ResolveLoader(version);
            var results = await _mods.SearchAsync(query, version, loader, ProjectType);
            ResultList.ItemsSource = results;
            StatusText.Text = results.Count == 0
                ? (ProjectType == "shader" ? "没有找到匹配的光影包。" : "没有找到匹配的模组。")
                : $"找到 {results.Count} 个{(ProjectType == "shader" ? "光影包" : "模组")}（版本 {version}"
                + (ProjectType == "shader" ? "）" : $" · 加载器 {loader}）");
        }
        catch (Exception ex)
        {
            StatusText.Text = $"搜索失败：{ex.Message}";
        }
        finally
        {
            // Clearing in finally lets a later search run even after a failed one.
            _busy = false;
        }
    }

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        // A null or non-ModSearchResult selection also lands here.
        if (_busy || ResultList.SelectedItem is not ModSearchResult mod)
        {
            StatusText.Text = "请先在列表里选中一个模组。";
            return;
        }

        var version = TargetVersion;
        if (string.IsNullOrWhiteSpace(version))
        {
            StatusText.Text = "请先选择目标版本。";
            return;
        }

        // 统一交给后台下载任务，避免模组很多时卡住整个界面。
        _busy = true;
        DownloadButton.IsEnabled = false;
        try
        {
            // Loader, directory and kind are computed now and captured by the queued lambda, so
            // changing the selection later does not affect this download.
            var loader = ResolveLoader(version);
            var directory = ResolveModsDirectory(version);
            var category = ProjectType == "shader" ? DownloadCategory.光影 : DownloadCategory.模组;
            var kindLabel = ProjectType == "shader" ? "光影包" : "模组";
            var steps = new List<DownloadStep> { new(category, $"{kindLabel}：{mod.Title}") };
            var task = new DownloadTask($"{kindLabel} {mod.Title} → {version}", steps);

            // The delegate runs later inside the download queue. The single step created above is
            // marked as downloading there, and the service's success and message become the task
            // result.
            DownloadManager.Current.Enqueue(task, async (progress, token) =>
            {
                steps[0].Status = DownloadStatus.下载中;
                var outcome = await _mods.DownloadAsync(mod.ProjectId, version, loader, directory, progress, token);
                return (outcome.Success, outcome.Message);
            });

            StatusText.Text = "已加入下载队列，可在「资源下载」页查看进度。";
        }
        finally
        {
            // The flag is released as soon as the task is queued, not when the download finishes,
            // so several downloads can be queued in a row.
            _busy = false;
            DownloadButton.IsEnabled = true;
        }
    }

    private void OnOpenMods(object sender, RoutedEventArgs e)
    {
        var version = TargetVersion;
        if (string.IsNullOrWhiteSpace(version)) return;
        var dir = ResolveModsDirectory(version);
        // Creating the folder first gives the shell something to open; this does nothing if it
        // already exists.
        System.IO.Directory.CreateDirectory(dir);
        // UseShellExecute must be true for a folder path to open in the shell's file browser
        // instead of being started as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnTitleBarDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}
