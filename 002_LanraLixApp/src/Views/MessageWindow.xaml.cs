/*
 * A borderless modal dialog that replaces the system message box with either an OK-only prompt or
 * an OK/Cancel confirmation. Both public entry points build the window through Create, then block
 * on ShowDialog. The button handlers set DialogResult, and that value is what Confirm reports.
 */
using System.Windows;
using System.Windows.Input;

namespace LanraLix.App.Views;

/// <summary>
/// 应用内的自定义对话框：无边框、自绘标题栏的深色风格，替代 Win11 风格的系统
/// MessageBox（它总带一个「系统装饰框」，和 Liquid Glass 的自绘标题栏不搭）。
/// 只做「提示」与「是/否确认」两种场景够用了。
/// </summary>
public partial class MessageWindow : Window
{
    private MessageWindow() => InitializeComponent();

    /// <summary>只显示一个「确定」按钮。</summary>
    public static void Info(Window? owner, string title, string message, string okText = "确定")
    {
        // The dialog result is discarded on purpose, because an OK-only prompt has nothing to
        // report back.
        _ = Create(owner, title, message, okText, cancelText: null).ShowDialog();
    }

    /// <summary>显示「确定 / 取消」两个按钮，点确定返回 true。</summary>
    public static bool Confirm(Window? owner, string title, string message,
        string okText = "确定", string cancelText = "取消")
    {
        // ShowDialog returns a nullable bool, so closing the window any way other than OK,
        // including Cancel, yields false here.
        return Create(owner, title, message, okText, cancelText).ShowDialog() == true;
    }

    private static MessageWindow Create(Window? owner, string title, string message, string okText, string? cancelText)
    {
        var window = new MessageWindow
        {
            Title = title
        };
        window.TitleText.Text = title;
        window.MessageText.Text = message;
        window.OkButton.Content = okText;
        // With an owner, the dialog is centred over it and stays tied to it; without one it uses
        // the default startup location.
        if (owner is not null && !ReferenceEquals(owner, window))
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // A null cancel text is the signal for the single-button Info layout, so the Cancel button
        // is collapsed and takes no space.
        if (cancelText is null)
        {
            window.CancelButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            window.CancelButton.Content = cancelText;
        }

        return window;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // DialogResult can only be set on a window opened with ShowDialog, which both entry points
        // use.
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
        // DragMove is only valid while a mouse button is held down, so it is skipped for release
        // events.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
