/*
 * A modal dialog that lists candidate version ids, preselects the first one and reports the user's
 * choice. OK stores the pick and sets DialogResult to true; Cancel sets it to false. The caller
 * reads SelectedVersionId after ShowDialog returns.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace LanraLix.App.Views;

/// <summary>
/// 版本选择窗口：写死版本优先于匹配启动时弹出，列出<b>当前本机已装且匹配</b>的版本，
/// 用户挑一个（自动选那次记为该服务器首选下回直接用）。
/// </summary>
public partial class VersionPickerWindow : Window
{
    public VersionPickerWindow(Window owner, string serverName, string supported,
                               IReadOnlyList<string> candidates)
    {
        InitializeComponent();
        if (owner != null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        MessageText.Text = $"服务器「{serverName}」支持 {supported}，当前选的版本不匹配。\n" +
                           "本机已装且匹配的版本如下，请挑一个要用它启动的：";
        VersionBox.ItemsSource = candidates;
        // An empty list leaves nothing selected (-1), so OK then does nothing.
        VersionBox.SelectedIndex = candidates.Count > 0 ? 0 : -1;
    }

    /// <summary>用户选定的版本 id；null 表示没选（取消/无候选）。</summary>
    public string SelectedVersionId { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var pick = VersionBox.SelectedItem as string;
        // Without a selection the dialog stays open and SelectedVersionId stays null.
        if (string.IsNullOrEmpty(pick)) return;
        SelectedVersionId = pick;
        // A true DialogResult tells the caller that SelectedVersionId holds a valid pick.
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
