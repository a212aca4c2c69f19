using System.Windows;
using System.Windows.Input;
using LanraLix.App.Services;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Views;

/// <summary>
/// 已保存账号的列表：切换、登出、删除，或登录一个新账号。切换成功时 DialogResult 为 true。
/// </summary>
public partial class AccountSwitcherWindow : Window
{
    private readonly AppSession _session = AppSession.Current;

    private static readonly (string Text, AccountKind Kind)[] AddKinds =
    {
        ("微软正版", AccountKind.微软),
        ("外置登录", AccountKind.外置),
        ("统一通行证", AccountKind.统一通行证),
        ("离线", AccountKind.离线),
    };

    public AccountSwitcherWindow()
    {
        InitializeComponent();
        // Offline accounts can be added only where the edition allows offline login.
        AddKindBox.ItemsSource = AddKinds
            .Where(k => k.Kind != AccountKind.离线 || AppEdition.AllowsOfflineLogin)
            .Select(k => k.Text)
            .ToList();
        AddKindBox.SelectedIndex = 0;
        Refresh();
    }

    /// <summary>切换到的账号；没有切换时为 null。</summary>
    public AccountProfile? SwitchedTo { get; private set; }

    private AccountProfile? Selected => AccountList.SelectedItem as AccountProfile;

    private void Refresh()
    {
        AccountList.ItemsSource = _session.AccountList.ToList();
        AccountList.SelectedItem = _session.AccountList.FirstOrDefault(a => a == _session.CurrentAccount);
        StatusText.Text = _session.AccountList.Count == 0 ? "还没有保存的账号，请先添加一个。" : string.Empty;
    }

    private void OnSwitch(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account) return;
        if (AccountService.IsSignedOut(account))
        {
            StatusText.Text = $"「{account.Name}」已登出，请重新登录后再切换。";
            return;
        }

        _session.SwitchAccount(account);
        SwitchedTo = account;
        DialogResult = true;
        Close();
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account) return;
        _session.SignOutAccount(account);
        Refresh();
        StatusText.Text = $"已登出「{account.Name}」。";
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account) return;
        if (!MessageWindow.Confirm(this, "删除账号", $"确定从本机删除「{account.DisplayText}」吗？", "删除", "取消")) return;
        _session.RemoveAccount(account);
        Refresh();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var kind = AddKinds.First(k => k.Text == (string)AddKindBox.SelectedItem).Kind;
        // A successful login adds the account and makes it the current one, which counts as a
        // switch.
        if (new LoginWindow(kind) { Owner = this }.ShowDialog() != true) return;
        SwitchedTo = _session.CurrentAccount;
        DialogResult = true;
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
