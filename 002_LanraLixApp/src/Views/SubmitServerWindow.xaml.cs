/*
 * A window for proposing a server for review, either by a promo thread URL or by a filled-in form.
 * The constructor sizes the window from the screen work area, hooks both mode radio buttons to
 * SyncMode and adds one empty download row. Download rows are Grids built in code, and
 * ReadDownloads finds their TextBoxes by the order they were added. OnSubmit checks the input for
 * the chosen mode and calls SubmitServerAsync with "thread" and a URL, or "form" and a
 * ServerEntry. On success it closes the window; on failure it shows the server's message in
 * StatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanraLix.App.Services;
using LanraLix.Core.Compat;
using LanraLix.Core.Models;

namespace LanraLix.App.Views;

/// <summary>
/// 「添加服务器」窗口：两种方式 —— 宣传贴链接（推荐；客户端在服务端拉取并结构化）/
/// 直接填表单。窗口高度按实际工作区的 80% 设定（贴链接模式与增加下载行会让内容长高，
/// 此时在固定高度内出现滚动条而不是越界），可拉伸以便看清面板详情。
/// </summary>
public partial class SubmitServerWindow : Window
{
    private readonly AppSession _session = AppSession.Current;

    public SubmitServerWindow(Window owner)
    {
        InitializeComponent();
        // 高度按「实际屏幕工作区（扣掉任务栏）」的 80% 设定：再伸出去就是一顶不住屏的窗
        // 口、位置排版都不好。内嵌面板太高时滚动条兜底，绝不撑破窗口。
        var wa = SystemParameters.WorkArea;
        // A 1000-pixel-high work area gives 800 before NetCompat.Clamp applies the bounds 520 and
        // 760.
        Height = NetCompat.Clamp(wa.Height * 0.8, 520, 760);
        // A null owner leaves the window unowned with the default startup position.
        if (owner != null)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Both buttons call the same SyncMode, which reads only ModeThread, so handling Checked on
        // each button covers every switch.
        ModeThread.Checked += (_, _) => SyncMode();
        ModeForm.Checked += (_, _) => SyncMode();
        // SyncMode runs once here so the panels match the initial radio state before the first
        // switch.
        AddDownloadRow();
        SyncMode();
    }

    private void SyncMode()
    {
        // IsChecked is bool?, so a null state is treated as form mode.
        var thread = ModeThread.IsChecked == true;
        ThreadPanel.Visibility = thread ? Visibility.Visible : Visibility.Collapsed;
        FormPanel.Visibility = thread ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnAddDownloadRow(object sender, RoutedEventArgs e) => AddDownloadRow();

    private void AddDownloadRow()
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // Five columns: name at 120, URL on a star share, code at 80, note on a star share, and
        // the delete button sized to its content.
        for (var c = 0; c < 5; c++)
            row.ColumnDefinitions.Add(new ColumnDefinition {
                Width = c == 0 ? new GridLength(120)
                     : c == 1 ? new GridLength(1, GridUnitType.Star)
                     : c == 2 ? new GridLength(80)
                     : c == 3 ? new GridLength(1, GridUnitType.Star)
                     : GridLength.Auto });
        var name = new TextBox { Height = 30, Margin = new Thickness(0, 0, 6, 0), ToolTip = "名称（百度网盘/蓝奏云…）" };
        var url = new TextBox { Height = 30, Margin = new Thickness(0, 0, 6, 0), ToolTip = "下载链接" };
        var code = new TextBox { Height = 30, Margin = new Thickness(0, 0, 6, 0), ToolTip = "提取码" };
        var note = new TextBox { Height = 30, Margin = new Thickness(0, 0, 6, 0), ToolTip = "说明（含 mods/config…）" };
        var del = new Button { Content = "删除", Style = (Style)FindResource("GhostButton"),
                               Padding = new Thickness(10, 2, 10, 2), FontSize = 11 };
        // The lambda captures this row's Grid, so each delete button removes only its own row.
        del.Click += (_, _) => DownloadRows.Children.Remove(row);
        Grid.SetColumn(name, 0); Grid.SetColumn(url, 1); Grid.SetColumn(code, 2);
        Grid.SetColumn(note, 3); Grid.SetColumn(del, 4);
        // The order matters: ReadDownloads takes the TextBoxes as name, URL, code, note, and the
        // button is not a TextBox, so it is not counted.
        row.Children.Add(name); row.Children.Add(url); row.Children.Add(code); row.Children.Add(note); row.Children.Add(del);
        DownloadRows.Children.Add(row);
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the await to block a second submit, and finally re-enables
        // it after early returns too.
        SubmitButton.IsEnabled = false;
        try
        {
            if (ModeThread.IsChecked == true)
            {
                var url = ThreadUrlBox.Text.Trim();
                if (url.Length == 0) { StatusText.Text = "请填写宣传贴网址。"; return; }
                StatusText.Text = "正在提交…";
                // Thread mode sends the URL with no entry; form mode below sends no URL with an
                // entry.
                var r = await _session.RemoteCatalog.SubmitServerAsync("thread", url, null);
                if (r.Ok)
                {
                    MessageWindow.Info(this, "提交成功", r.Message + "\n\n审核通过后会出现在服务器列表里。", "确定");
                    Close();
                }
                else StatusText.Text = r.Message;
                return;
            }

            var name = NameBox.Text.Trim();
            var address = AddressBox.Text.Trim();
            var downloads = ReadDownloads();
            if (name.Length == 0) { StatusText.Text = "请填写服务器名称。"; return; }
            // A name is required, plus either an address or at least one download row with a
            // non-empty link.
            if (address.Length == 0 && downloads.Count == 0)
            { StatusText.Text = "请至少填写服务器地址，或一条专属客户端下载链接。"; return; }

            // Port falls back to 25565 when the box does not parse as an int, for example an empty
            // box or "abc". Blank optional fields become null, Loader defaults to "原版" when
            // nothing is selected, and Categories drop empty pieces after splitting on commas.
            var entry = new ServerEntry
            {
                Name = name,
                Address = address,
                Port = int.TryParse(PortBox.Text.Trim(), out var p) ? p : 25565,
                Version = VersionBox.Text.Trim(),
                VersionRange = RangeBox.Text.Trim().Length == 0 ? null : RangeBox.Text.Trim(),
                Loader = (LoaderBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "原版",
                Region = "国内",
                Categories = NetCompat.SplitTrim(CategoryBox.Text, ',').Where(v => v.Length > 0).ToArray(),
                Description = DescBox.Text.Trim(),
                LongDescription = LongBox.Text,
                LoginMode = (LoginBox.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                ServerType = (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                QqGroup = QqBox.Text.Trim().Length == 0 ? null : QqBox.Text.Trim(),
                OfficialSite = SiteBox.Text.Trim().Length == 0 ? null : SiteBox.Text.Trim(),
                RequiresCustomClient = CustomClientBox.IsChecked == true,
                ClientDownloads = downloads,
                SourceName = "客户端提交",
            };
            StatusText.Text = "正在提交…";
            var result = await _session.RemoteCatalog.SubmitServerAsync("form", null, entry);
            if (result.Ok)
            {
                MessageWindow.Info(this, "提交成功", result.Message + "\n\n审核通过后会出现在服务器列表里。", "确定");
                Close();
            }
            else StatusText.Text = result.Message;
        }
        finally { SubmitButton.IsEnabled = true; }
    }

    private IReadOnlyList<ClientDownload> ReadDownloads()
    {
        var list = new List<ClientDownload>();
        foreach (var child in DownloadRows.Children)
        {
            // Non-Grid children and rows with fewer than four TextBoxes are skipped instead of
            // failing.
            if (child is not Grid row) continue;
            var boxes = row.Children.OfType<TextBox>().ToList();
            if (boxes.Count < 4) continue;
            var url = boxes[1].Text.Trim();
            if (url.Length == 0) continue;   // 链接为空的行视作未填
            // A blank name is kept as an empty string, while a blank code or note becomes null.
            list.Add(new ClientDownload
            {
                Label = boxes[0].Text.Trim(),
                Url = url,
                ExtractCode = boxes[2].Text.Trim().Length == 0 ? null : boxes[2].Text.Trim(),
                Note = boxes[3].Text.Trim().Length == 0 ? null : boxes[3].Text.Trim()
            });
        }
        return list;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs a pressed mouse button, so it is called only while the button is still
        // down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
