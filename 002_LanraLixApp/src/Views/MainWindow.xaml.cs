/*
 * Code-behind for the launcher's main window and its helpers: two bindable list-item models for
 * hot and recent servers, an account login dialog, a small Markdown converter, and the main window
 * itself. The item classes wrap a ServerEntry and raise PropertyChanged when a decoded favicon,
 * signal level or selection changes, so bound views refresh. LoginWindow picks its visible fields
 * from the AccountKind passed in and hands each successful profile to the shared AppSession.
 * MainWindow switches pages and keeps a tray icon. It shows server details with per-address
 * latency probes and preferred routes, and checks that the selected game version fits a server
 * before launching. It also watches the game process to reset the home page, collect crash reports
 * and report play time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.App.Ads;
using LanraLix.App.Services;
using LanraLix.Core;
using LanraLix.Core.Compat;
using LanraLix.Core.Models;
using Microsoft.Web.WebView2.Core;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SystemSounds = System.Media.SystemSounds;
using ImageSource = System.Windows.Media.ImageSource;
using TextBlock = System.Windows.Controls.TextBlock;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using LanraLix.Core.Launcher;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Path = System.Windows.Shapes.Path;

namespace LanraLix.App.Views;

/// <summary>
/// Row model for a hot-list card: either a ranked catalog server or, when Ad is set, a promoted
/// entry that reuses the same properties.
/// </summary>
public sealed class HotServerItem : INotifyPropertyChanged
{
    /// <summary>
    /// Decoded favicon; stays null until ApplyIcon decodes one.
    /// </summary>
    private ImageSource? _icon;

    public HotServerItem(ServerEntry entry, int rank)
    {
        Entry = entry;
        Rank = rank;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ServerEntry Entry { get; }
    public int Rank { get; }

    // 广告项携带 AdItem。
    public LanraLix.App.Ads.AdItem? Ad { get; init; }
    public bool IsAd => Ad is not null;

    /// <summary>
    /// Ads show 推广 instead of a rank, so Rank is ignored for them; rank 3 gives TOP3.
    /// </summary>
    public string RankText => IsAd ? "推广" : $"TOP{Rank}";
    public string Name => Entry.Name;
    public string Address => Entry.EndPoint;
    public string Version => Entry.Version;
    public string Loader => Entry.Loader;
    public string RegionText => Entry.Region;

    // 广告项显示描述；否则显示分类。
    public string CategoryText =>
        IsAd && !string.IsNullOrWhiteSpace(Ad!.Description)
            ? Ad.Description
            : string.Join(" · ", Entry.Categories);

    /// <summary>
    /// First character of the name, upper-cased with the invariant culture, or ? for a blank name;
    /// a name starting with lowercase m gives M.
    /// </summary>
    public string Initial =>
        string.IsNullOrWhiteSpace(Entry.Name) ? "?" : Entry.Name.Substring(0, 1).ToUpperInvariant();

    public System.Windows.Media.ImageSource? Icon => _icon;

    /// <summary>
    /// Takes everything after the first comma of the favicon data URI as Base64, decodes it into a
    /// frozen bitmap and raises PropertyChanged for Icon. A blank URI, one without a comma, bad
    /// Base64 or undecodable image bytes leave the icon unchanged.
    /// </summary>
    public void ApplyIcon(ServerStatus status)
    {
        var uri = status.FaviconDataUri;
        if (string.IsNullOrWhiteSpace(uri)) return;
        try
        {
            var comma = uri.IndexOf(',');
            if (comma < 0) return;
            var bytes = Convert.FromBase64String(uri[(comma + 1)..]);
            using var ms = new MemoryStream(bytes);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad makes the bitmap read all its data during EndInit, so the MemoryStream can be
            // disposed when the using scope ends.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            // A frozen bitmap is read-only and can be read from threads other than the one that
            // created it.
            bmp.Freeze();
            _icon = bmp;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
        }
        catch (Exception)
        {
            // 没有图标时仍显示首字母。
        }
    }
}

/// <summary>
/// Row model for the recent-servers list, with a settable icon, a signal level and a selection
/// flag.
/// </summary>
public sealed class RecentServerItem : INotifyPropertyChanged
{
    private ImageSource? _icon;
    private bool _isSelected;
    /// <summary>
    /// Starts as unknown until something sets a level; SignalText passes the value through
    /// StatusLevels.DisplayName.
    /// </summary>
    private string _signalLevel = "unknown";

    public RecentServerItem(ServerEntry entry) => Entry = entry;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ServerEntry Entry { get; }
    public string Name => Entry.Name;
    public string Initial =>
        string.IsNullOrWhiteSpace(Entry.Name) ? "?" : Entry.Name.Substring(0, 1).ToUpperInvariant();

    public System.Windows.Media.ImageSource? Icon
    {
        get => _icon;
        // Raises the change even when the same image is set again.
        set { _icon = value; Raise(nameof(Icon)); }
    }

    public string SignalLevel
    {
        get => _signalLevel;
        set
        {
            // Equal values are skipped; SignalText is raised too because it is derived from the
            // level.
            if (_signalLevel == value) return;
            _signalLevel = value;
            Raise(nameof(SignalLevel));
            Raise(nameof(SignalText));
        }
    }

    public string SignalText => StatusLevels.DisplayName(SignalLevel);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // CheckVisibility is derived from the flag, so it is raised alongside it.
            if (_isSelected == value) return;
            _isSelected = value;
            Raise(nameof(IsSelected));
            Raise(nameof(CheckVisibility));
        }
    }

    public System.Windows.Visibility CheckVisibility =>
        IsSelected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// 游戏账号登录窗口。离线登录立即落账号；皮肤站登录会先校验凭据。
/// </summary>
public partial class LoginWindow
{
    /// <summary>
    /// Chosen once in the constructor; decides which fields are visible and which branch OnLogin
    /// takes.
    /// </summary>
    private readonly AccountKind _kind;
    /// <summary>
    /// Owns the device-code flow; it is replaced on each retry and cancelled when the window closes
    /// or Cancel is pressed.
    /// </summary>
    private CancellationTokenSource? _microsoftCts;
    private MicrosoftAuth.DeviceCode? _microsoftDevice;
    private readonly AppSession _session = AppSession.Current;

    public LoginWindow(AccountKind kind)
    {
        InitializeComponent();
        _kind = kind;

        var area = System.Windows.SystemParameters.WorkArea;
        // The height cap is 80% of the work area, clamped to 520–760; a 1040-pixel work area gives
        // 832, which is capped to 760. Width is the work-area width minus 80, clamped to 360–440.
        MaxHeight = Math.Min(760, Math.Max(520, Math.Round(area.Height * 0.80)));
        Width = Math.Max(360, Math.Min(440, area.Width - 80));

        // Lets the user drag the window by pressing the left button on its surface.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };

        bool offline = kind == AccountKind.离线;
        bool yggdrasil = kind == AccountKind.外置;
        bool unifiedPass = kind == AccountKind.统一通行证;

        TitleText.Text = kind switch
        {
            AccountKind.微软 => "微软正版登录",
            AccountKind.外置 => "外置登录（Yggdrasil）",
            AccountKind.离线 => "离线登录",
            _ => "统一通行证登录"
        };
        HintText.Text = kind switch
        {
            AccountKind.微软 => "微软账号授权后即可正版进服。启动器不会接触你的账号密码——授权在微软官方页面完成。",
            AccountKind.外置 => "使用皮肤站账号登录；启动游戏时会自动注入 authlib-injector。",
            AccountKind.离线 => "输入一个名字即可进入游戏，只能进入关闭正版验证的服务器。",
            _ => "统一通行证（Nide8）：账号从服主提供的注册页注册，服务器 ID 也由服主提供。"
        };
        // The site address is shown for Yggdrasil and unified pass; the server ID only for unified
        // pass.
        ServerLabel.Visibility = (yggdrasil || unifiedPass) ? Visibility.Visible : Visibility.Collapsed;
        ServerUrlBox.Visibility = (yggdrasil || unifiedPass) ? Visibility.Visible : Visibility.Collapsed;
        ServerIdLabel.Visibility = unifiedPass ? Visibility.Visible : Visibility.Collapsed;
        ServerIdBox.Visibility = unifiedPass ? Visibility.Visible : Visibility.Collapsed;

        if (unifiedPass)
        {
            ServerLabel.Text = "站点地址（默认 auth.mc-user.com:233）";
            // Unified pass prefills the default site, so only the server ID, account and password
            // must be typed.
            ServerUrlBox.Text = UnifiedPassAuth.DefaultBaseUrl;
        }

        PasswordLabel.Visibility = offline ? Visibility.Collapsed : Visibility.Visible;
        PasswordBox.Visibility = offline ? Visibility.Collapsed : Visibility.Visible;
        UserLabel.Text = offline ? "游戏名" : "邮箱 / 用户名";

        // Microsoft sign-in hides every credential field and the login button, and runs the
        // device-code flow as soon as the window loads.
        if (kind == AccountKind.微软)
        {
            // 微软登录不使用任何凭据字段。
            MicrosoftPanel.Visibility = Visibility.Visible;
            ServerLabel.Visibility = Visibility.Collapsed;
            ServerUrlBox.Visibility = Visibility.Collapsed;
            ServerIdLabel.Visibility = Visibility.Collapsed;
            ServerIdBox.Visibility = Visibility.Collapsed;
            UserLabel.Visibility = Visibility.Collapsed;
            UserBox.Visibility = Visibility.Collapsed;
            PasswordLabel.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Collapsed;
            StatusText.Visibility = Visibility.Collapsed;
            LoginButton.Visibility = Visibility.Collapsed;
            Loaded += async (_, _) => await StartMicrosoftLoginAsync();
            // Cancelling on close stops the polling loop, so no token request continues after the
            // dialog is gone.
            Closed += (_, __) => _microsoftCts?.Cancel();
        }
        else
        {
            MicrosoftPanel.Visibility = Visibility.Collapsed;
            LoginButton.IsEnabled = true;
        }
    }

    public AccountProfile? Result { get; private set; }

    /// <summary>
    /// Validates the fields for the chosen kind, signs in, stores the profile in the session and
    /// closes with DialogResult true. Validation messages and exceptions are shown in StatusText
    /// while the dialog stays open.
    /// </summary>
    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        LoginButton.IsEnabled = false;
        StatusText.Text = "正在登录…";
        try
        {
            AccountProfile profile;
            switch (_kind)
            {
                case AccountKind.离线:
                    // Editions without offline login refuse here, even though the offline form was
                    // laid out.
                    if (!AppEdition.AllowsOfflineLogin)
                    {
                        StatusText.Text = "此版本不提供离线登录，请使用微软正版 / 外置登录 / 统一通行证。";
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(UserBox.Text))
                    {
                        StatusText.Text = "请输入游戏名。";
                        return;
                    }
                    // Offline login makes no credential check; the trimmed name becomes the
                    // account.
                    Result = _session.Accounts.LoginOffline(UserBox.Text.Trim());
                    break;

                case AccountKind.外置:
                    // The password is checked with IsNullOrEmpty, so a password of spaces passes
                    // and is sent untrimmed.
                    if (string.IsNullOrWhiteSpace(ServerUrlBox.Text) || string.IsNullOrWhiteSpace(UserBox.Text)
                        || string.IsNullOrEmpty(PasswordBox.Password))
                    {
                        StatusText.Text = "请填写皮肤站地址、账号与密码。";
                        return;
                    }
                    profile = await _session.Accounts.LoginYggdrasilAsync(
                        ServerUrlBox.Text.Trim(), UserBox.Text.Trim(), PasswordBox.Password);
                    Result = profile;
                    break;

                case AccountKind.统一通行证:
                    if (string.IsNullOrWhiteSpace(ServerIdBox.Text) || string.IsNullOrWhiteSpace(UserBox.Text)
                        || string.IsNullOrEmpty(PasswordBox.Password))
                    {
                        StatusText.Text = "请填写服务器 ID、账号与密码。";
                        return;
                    }
                    // The site address is passed even when blank; server ID, user name and site
                    // are trimmed, but the password is not.
                    profile = await _session.Accounts.LoginUnifiedPassAsync(
                        ServerIdBox.Text.Trim(), ServerUrlBox.Text.Trim(), UserBox.Text.Trim(), PasswordBox.Password);
                    Result = profile;
                    break;

                default:
                    StatusText.Text = "该登录方式暂未开放。";
                    return;
            }

            // Reached only by the three credential branches; every early return above skips it.
            _session.AddAccount(Result);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = "登录失败：" + ex.Message;
        }
        finally
        {
            // Runs after early returns too, so a failed validation re-enables the button; it stays
            // disabled for Microsoft, whose flow has no button.
            LoginButton.IsEnabled = _kind != AccountKind.微软;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Stops any pending Microsoft poll before closing with DialogResult false.
        _microsoftCts?.Cancel();
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Device-code flow: requests a code, shows and copies it, and polls until the user approves in
    /// the browser. It then turns the token into a Minecraft profile, adds it to the session and
    /// closes with DialogResult true.
    /// </summary>
    private async Task StartMicrosoftLoginAsync()
    {
        // Cancelling and disposing the previous source first makes a retry abandon the old poll;
        // that call ends in OperationCanceledException, which is swallowed below.
        _microsoftCts?.Cancel();
        _microsoftCts?.Dispose();
        _microsoftCts = new CancellationTokenSource();
        var ct = _microsoftCts.Token;
        MsCodeBox.Text = string.Empty;
        MsUrlText.Text = string.Empty;
        MsStatusText.Text = "正在向微软申请一次性登录代码…";

        try
        {
            _microsoftDevice = await MicrosoftAuth.StartDeviceCodeAsync(ct);
            MsCodeBox.Text = _microsoftDevice.UserCode;
            MsUrlText.Text = _microsoftDevice.VerificationUri;
            try
            {
                System.Windows.Clipboard.SetText(_microsoftDevice.UserCode);
                // Minutes are ExpiresInSeconds divided by 60, with a minimum of 1: 900 seconds
                // shows 15, and 30 seconds shows 1.
                MsStatusText.Text = $"代码已复制。请在 {Math.Max(1, _microsoftDevice.ExpiresInSeconds / 60)} 分钟内完成授权；窗口会自动检测结果。";
            }
            catch (Exception)
            {
                // Clipboard access can throw when the clipboard is locked; the code stays visible
                // in MsCodeBox for manual copying.
                MsStatusText.Text = "请在浏览器中打开登录页并输入上面的代码；窗口会自动检测结果。";
            }

            // A Progress created on the UI thread posts its callbacks back to that thread, so poll
            // status text can be assigned directly.
            var progress = new Progress<string>(text => MsStatusText.Text = text);
            var token = await MicrosoftAuth.PollForTokenAsync(_microsoftDevice, progress, ct);
            MsStatusText.Text = "微软授权成功，正在验证 Xbox / Minecraft…";
            var profile = await MicrosoftAuth.CompleteAsync(token, ct);
            _session.AddAccount(profile);
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // 窗口关闭或重新获取代码时，旧请求被主动取消。
        }
        catch (MicrosoftAuthException ex)
        {
            MsStatusText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            MsStatusText.Text = "登录失败：" + ex.Message;
        }
    }

    private void OnCopyMicrosoftCode(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(MsCodeBox.Text)) return;
        try
        {
            System.Windows.Clipboard.SetText(MsCodeBox.Text);
            MsStatusText.Text = "代码已复制到剪贴板。";
        }
        catch (Exception ex)
        {
            MsStatusText.Text = "复制失败：" + ex.Message;
        }
    }

    private void OnOpenMicrosoftPage(object sender, RoutedEventArgs e)
    {
        // Opens the verification address through the shell so the default browser handles it; on
        // failure the address is shown for manual entry.
        if (string.IsNullOrWhiteSpace(MsUrlText.Text)) return;
        try
        {
            Process.Start(new ProcessStartInfo(MsUrlText.Text) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MsStatusText.Text = "打开浏览器失败，请手动访问：" + MsUrlText.Text + "（" + ex.Message + "）";
        }
    }

    private async void OnRetryMicrosoftCode(object sender, RoutedEventArgs e)
    {
        // StartMicrosoftLoginAsync cancels the running attempt itself, so a retry needs no extra
        // cleanup here.
        await StartMicrosoftLoginAsync();
    }
}

/// <summary>
/// 帖子与详情中的 Markdown 正文，整理成简单的标记文本。
/// </summary>
internal static class MarkdownSupport
{
    private static readonly Regex ImageRegex = new(@"!\[([^\]]*)\]\(([^)\s]+)\)", RegexOptions.Compiled);
    private static readonly Regex LinkRegex = new(@"\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);
    private static readonly Regex InlineCodeRegex = new(@"`([^`]+)`", RegexOptions.Compiled);
    private static readonly Regex BoldRegex = new(@"\*\*([^*\n]+)\*\*", RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds stop a single asterisk next to another asterisk or a word character from
    /// starting or ending italics, so a*b*c stays as is.
    /// </summary>
    private static readonly Regex ItalicRegex = new(@"(?<![*\w])\*([^*\n]+)\*(?![*\w])", RegexOptions.Compiled);

    /// <summary>
    /// Inline rules run over the whole text first, then block prefixes are applied per line. The
    /// output uses a href, b and i tags plus plain symbols. Null or empty input gives an empty
    /// string.
    /// </summary>
    public static string ToMarkup(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // 先统一换行，避免后续处理中途拆断成带有 CR 的 URI。
        var s = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");

        // Images become a plain label plus URL: ![logo](a.png) gives [图片：logo] a.png. This runs
        // before links; otherwise the link pattern would match the bracketed part of the image.
        s = ImageRegex.Replace(s, m => "[图片：" + m.Groups[1].Value.Trim() + "] " + m.Groups[2].Value);
        // [docs](page) becomes an a tag with href page and text docs; URLs cannot contain spaces
        // or a closing parenthesis, so such links stay literal.
        s = LinkRegex.Replace(s, m => "<a href=\"" + m.Groups[2].Value + "\">" + m.Groups[1].Value + "</a>");

        // Inline code only loses its backticks; its content is still open to the bold and italic
        // rules that follow.
        s = InlineCodeRegex.Replace(s, "$1");
        // Bold runs before italic, so double asterisks are not read as two single-asterisk spans.
        s = BoldRegex.Replace(s, "<b>$1</b>");
        s = ItalicRegex.Replace(s, "<i>$1</i>");

        // 块级符号逐行处理。
        var lines = s.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Leading whitespace is dropped before matching, so indented markers count; lines that
            // match nothing keep their original indentation.
            var line = lines[i].TrimStart();
            if (line.StartsWith("###", StringComparison.Ordinal)
                || line.StartsWith("##", StringComparison.Ordinal)
                || line.StartsWith("#", StringComparison.Ordinal))
            {
                // Any line starting with # becomes a bold heading with all leading # removed: ##
                // Rules gives Rules wrapped in b tags.
                var heading = line.TrimStart('#').Trim();
                lines[i] = "<b>" + heading + "</b>";
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                // Lines starting with - or * followed by a space become • item; a marker without a
                // following space is left alone.
                lines[i] = "• " + line.Substring(2);
            }
            else if (line.StartsWith("> ", StringComparison.Ordinal))
            {
                lines[i] = "▎" + line.Substring(2);
            }
            else if (line == "---" || line == "***" || line == "___")
            {
                // Only the exact three-character rules ---, *** and ___ are recognised, after the
                // leading-space trim.
                lines[i] = "────────────";
            }
        }
        return string.Join("\n", lines);
    }
}

/// <summary>
/// 主窗口：首页、资源下载、皮肤、设置四页，服务器详情，以及游戏进程的收尾（崩溃报告、游玩时长）。
/// </summary>
public partial class MainWindow
{
    private readonly AppSession _session = AppSession.Current;
    /// <summary>
    /// Remembers the last probe result per server id for the detail view.
    /// </summary>
    private readonly LocalLatencyCache _latency = new();
    /// <summary>
    /// The tray icon lives as long as the window and is disposed on Closed, so it does not stay in
    /// the notification area.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _tray = new() { Icon = System.Drawing.SystemIcons.Application, Visible = true };
    private ServerEntry? _detailEntry;
    /// <summary>托盘菜单「退出」置位：这次关闭真正结束程序，不再缩到托盘。</summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        // The download list binds directly to the shared manager's task collection.
        DownloadList.ItemsSource = DownloadManager.Current.Tasks;
        Launcher.HintChanged += text => HintText.Text = text;
        Settings.LauncherReloadRequested += () => Launcher.ReloadFromSettings();
        _tray.Text = Title;
        _tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowFromTray(); };
        _tray.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        // Exit sets _exiting before Close, so the Closing handler lets this close go through
        // instead of hiding.
        _tray.ContextMenuStrip.Items.Add("退出", null, (_, _) => { _exiting = true; Close(); });
        // The setting is read at each close, so 「保存」 applies it at once.
        Closing += (_, e) =>
        {
            if (_exiting || !_session.Settings.TrayOnClose) return;
            // When closing to the tray, the close is cancelled and the window is only hidden; a
            // left click on the tray icon brings it back.
            e.Cancel = true;
            Hide();
        };
        Closed += (_, _) => _tray.Dispose();
        Loaded += async (_, _) =>
        {
            // The catalog is checked once at start; LauncherPage reloads its lists when an update
            // lands.
            await _session.RemoteCatalog.CheckAsync();
            // Ads load only in editions that show them, and the home page is notified only when
            // RefreshAsync returns true.
            if (AppEdition.ShowsAds && await _session.Ads.RefreshAsync()) Launcher.NotifyAdsUpdated();
        };
    }

    /// <summary>
    /// Restores a hidden or minimized window and brings it to the front; used by the tray click and
    /// after the game exits.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Each nav radio button's Tag names one page; only that page stays visible, and any open
    /// server detail is closed.
    /// </summary>
    private void OnNavigate(object sender, RoutedEventArgs e)
    {
        // Checked fires while InitializeComponent builds the first button, before the pages exist.
        if (sender is not RadioButton { Tag: string tag } || Launcher is null) return;
        Launcher.Visibility = tag == "home" ? Visibility.Visible : Visibility.Collapsed;
        DownloadsPage.Visibility = tag == "downloads" ? Visibility.Visible : Visibility.Collapsed;
        Skin.Visibility = tag == "skin" ? Visibility.Visible : Visibility.Collapsed;
        Settings.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens as a modal dialog owned by this window.
    /// </summary>
    private void OnSubmitServer(object sender, RoutedEventArgs e) => new SubmitServerWindow(this).ShowDialog();

    private void OnCancelDownload(object sender, RoutedEventArgs e)
    {
        // Each download row's button carries its task in Tag.
        if (sender is FrameworkElement { Tag: DownloadTask task }) DownloadManager.Current.Cancel(task);
    }

    private void OnClearFinished(object sender, RoutedEventArgs e) => DownloadManager.Current.ClearFinished();

    /// <summary>首页的服务器列表从目录缓存重新加载。</summary>
    public void ReloadServersFromCache() => Launcher.ReloadFromCache();

    /// <summary>
    /// 当前版本符合服务器要求（Version / VersionRange）时返回 true；否则在本机已装且符合的版本里挑一个换上，
    /// 没有符合的就提示并返回 false。
    /// </summary>
    public Task<bool> EnsureCompatibleVersionAsync(ServerEntry entry, string serverName)
    {
        // Every path completes synchronously; the Task only lets callers await it. VersionRange
        // wins over Version when set, so a range such as 1.8-1.12.2 is checked instead of the
        // single version.
        var supported = string.IsNullOrWhiteSpace(entry.VersionRange) ? entry.Version : entry.VersionRange!;
        // With no stated requirement, or with a current version whose base game version fits,
        // nothing needs to change.
        if (string.IsNullOrWhiteSpace(supported)
            || (_session.CurrentVersionId is { Length: > 0 } current && Fits(BaseGameVersion(current), supported)))
        {
            return Task.FromResult(true);
        }

        // Only usable installs whose base game version fits are offered; the current version
        // already failed the same test, so it cannot appear here.
        var candidates = _session.Installation.GetInstalledVersions(_session.GameRoot)
            .Where(v => v.IsUsable && Fits(BaseGameVersion(v.Id), supported))
            .Select(v => v.Id)
            .ToList();
        if (candidates.Count == 0)
        {
            MessageWindow.Info(this, "没有匹配的版本",
                $"服务器「{serverName}」支持 {supported}，本机还没有安装匹配的版本。\n请先在「设置 → 安装版本」里安装一个。");
            return Task.FromResult(false);
        }

        var picker = new VersionPickerWindow(this, serverName, supported, candidates);
        // Closing the picker without a choice keeps the current version and cancels the launch.
        if (picker.ShowDialog() != true || string.IsNullOrEmpty(picker.SelectedVersionId)) return Task.FromResult(false);
        _session.CurrentVersionId = picker.SelectedVersionId;
        // The launcher reloads so the home page shows the newly selected version.
        Launcher.ReloadFromSettings();
        return Task.FromResult(true);
    }

    /// <summary>版本继承链最底层的游戏版本号（加载器版本沿 inheritsFrom 找到原版）。</summary>
    private string BaseGameVersion(string versionId)
    {
        // Follows inheritsFrom through versions/id/id.json for at most 5 hops. A loader version
        // inheriting from 1.20.1, whose own file has no inheritsFrom, yields 1.20.1.
        var current = versionId;
        for (var depth = 0; depth < 5; depth++)
        {
            try
            {
                var json = System.IO.Path.Combine(_session.GameRoot, "versions", current, current + ".json");
                using var document = JsonDocument.Parse(File.ReadAllText(json));
                if (!document.RootElement.TryGetProperty("inheritsFrom", out var parent) || parent.GetString() is not { Length: > 0 } next)
                    return current;
                current = next;
            }
            catch (Exception)
            {
                // A missing or unreadable file stops the walk at the id reached so far, so an id
                // with no JSON is returned unchanged.
                return current;
            }
        }
        // After five hops, the id reached is returned even if it still inherits.
        return current;
    }

    /// <summary>
    /// "1.20.1" 与 "1.20.1" 相符；"1.20.x" / "1.20" 覆盖 1.20 的所有小版本；"1.8-1.12.2" 是闭区间；
    /// 多个写法可以用逗号、斜杠或空格隔开。
    /// </summary>
    private static bool Fits(string gameVersion, string supported)
    {
        // Splits on ASCII and full-width commas, slash, space and 、; the first token that matches
        // returns true, otherwise the result is false.
        foreach (var token in supported.Split(new[] { ',', '，', '/', ' ', '、' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A dash or tilde makes a closed range compared segment by segment: 1.10.2 fits
            // 1.8-1.12.2 because 10 lies between 8 and 12.
            var range = token.Split(new[] { '-', '~' }, 2);
            if (range.Length == 2)
            {
                // The upper bound also matches by prefix, so 1.12.2 fits 1.8-1.12.x, even though
                // Compare reads x as 0 and puts 1.12.2 above the bound.
                if (Compare(gameVersion, range[0]) >= 0 && (Compare(gameVersion, range[1]) <= 0 || gameVersion.StartsWith(range[1].TrimEnd('x', '.') + ".", StringComparison.Ordinal)))
                    return true;
                continue;
            }
            // Single tokens lose trailing x, X, + and dots: 1.20.x becomes 1.20 and matches 1.20
            // and 1.20.4 but not 1.200. A trailing + also accepts anything comparing at or above
            // the prefix, so 1.19+ accepts 1.20.1.
            var prefix = token.TrimEnd('x', 'X', '+').TrimEnd('.');
            if (gameVersion == prefix || gameVersion.StartsWith(prefix + ".", StringComparison.Ordinal)
                || (token.EndsWith('+') && Compare(gameVersion, prefix) >= 0))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Compares dot-separated numbers left to right, padding the shorter side with zeros;
    /// non-numeric segments count as 0. Against 1.20, 1.20.1 compares 1 with 0 and returns
    /// positive; 1.20 equals 1.20.0.
    /// </summary>
    private static int Compare(string left, string right)
    {
        var a = left.Split('.');
        var b = right.Split('.');
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length && int.TryParse(a[i], out var p) ? p : 0;
            var y = i < b.Length && int.TryParse(b[i], out var q) ? q : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>显示服务器详情：名称、MOTD、介绍、线路（测延迟 / 设为首选）、收藏、专属客户端与进入按钮。</summary>
    public async void ShowServerDetail(ServerEntry entry)
    {
        // The panel fills from the entry at once; the awaited status is applied later, only if the
        // same entry is still shown.
        _detailEntry = entry;
        DetailNameText.Text = entry.Name;
        DetailInfoText.Text = string.Join(" · ", new[] { entry.Version, entry.Loader, entry.Region, entry.LoginMode, string.Join("/", entry.Categories), entry.QqGroup is null ? null : "QQ 群 " + entry.QqGroup }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        DetailDescription.Markup = string.IsNullOrWhiteSpace(entry.LongDescription) ? entry.Description : entry.LongDescription!;
        DetailMotd.Motd = string.Empty;
        DetailStatusText.Text = "正在查询服务器状态…";
        var preferred = _session.Store.GetPreferredRoute(entry.Id);
        // The first address is the primary line. A line counts as preferred when the stored route
        // equals its host (for port 25565) or host:port, ignoring case.
        DetailAddressList.ItemsSource = entry.AllAddresses
            .Select((address, index) => new ViewModels.ServerAddressItem(entry.Id, address, index == 0,
                string.Equals(preferred, address.Port == 25565 ? address.Host : $"{address.Host}:{address.Port}", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Cached latency is keyed by server id, so it is shown on the primary line only.
        if (_latency.Get(entry.Id) is { } cached && DetailAddressList.ItemsSource is List<ViewModels.ServerAddressItem> { Count: > 0 } lines)
            lines[0].StatusText = $"{StatusLevels.DisplayName(cached.Level)}（上次 {cached.Milliseconds?.ToString() ?? "-"} ms）";
        DetailDownloadList.ItemsSource = entry.ClientDownloads;
        DetailDownloadsTitle.Visibility = entry.ClientDownloads.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateFavoriteButton();
        DetailPanel.Visibility = Visibility.Visible;

        var status = await _session.QueryStatusAsync(entry);
        // Another server was opened or the panel was closed during the query, so this result is
        // dropped.
        if (_detailEntry != entry) return;
        // A null status means status queries are switched off in settings.
        if (status is null)
        {
            DetailStatusText.Text = "服务器状态查询已关闭（可在设置中开启）";
            return;
        }
        DetailMotd.Motd = status.Motd;
        DetailStatusText.Text = status.IsOnline
            ? $"在线 {status.PlayersOnline}/{status.PlayersMax} · {status.VersionName} · {status.LatencyMs} ms"
            : "当前无法连接";
    }

    private void UpdateFavoriteButton()
        => FavoriteButton.Content = _detailEntry is not null && _session.Store.IsFavorite(_detailEntry.Id) ? "★ 已收藏" : "☆ 收藏";

    private void OnToggleFavorite(object sender, RoutedEventArgs e)
    {
        if (_detailEntry is null) return;
        _session.Store.ToggleFavorite(_detailEntry.Id);
        UpdateFavoriteButton();
    }

    private async void OnProbeAddress(object sender, RoutedEventArgs e)
    {
        // Probes one address with a 3-second timeout through a temporary ServerEntry; only the
        // primary line's result is cached, because the cache holds one entry per server.
        if (sender is not FrameworkElement { Tag: ViewModels.ServerAddressItem item } || _detailEntry is null) return;
        item.StatusText = "检测中…";
        var probe = new ServerEntry { Id = item.ServerId, Address = item.Host, Port = item.Port };
        var (level, ms) = await LocalLatencyProbe.MeasureAsync(probe, TimeSpan.FromSeconds(3));
        item.StatusText = ms is null ? StatusLevels.DisplayName(level) : $"{StatusLevels.DisplayName(level)}（{ms} ms）";
        if (item.IsPrimary)
            _latency.Set(new LocalLatencyEntry(item.ServerId, level, ms, level, DateTimeOffset.Now));
    }

    private void OnSetPreferred(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ViewModels.ServerAddressItem item }) return;
        // The primary line needs no stored route; any other line is remembered for launches.
        _session.Store.SetPreferredRoute(item.ServerId, item.IsPrimary ? null : item.EndPoint);
        // Preferred marks move by reference, so only the clicked line shows as preferred.
        if (DetailAddressList.ItemsSource is IEnumerable<ViewModels.ServerAddressItem> lines)
            foreach (var line in lines) line.IsPreferred = ReferenceEquals(line, item);
    }

    private async void OnLaunchFromDetail(object sender, RoutedEventArgs e)
    {
        // Ignored while a launch runs, as the hot cards do, so its version and address stay put.
        if (_detailEntry is not { } entry || Launcher.IsLaunching) return;
        if (!await EnsureCompatibleVersionAsync(entry, entry.Name)) return;
        DetailPanel.Visibility = Visibility.Collapsed;
        // The stored preferred route is used when present, otherwise the entry's main endpoint.
        Launcher.PrefillServer(_session.Store.GetPreferredRoute(entry.Id) ?? entry.EndPoint);
        HeatService.Current.RecordLaunch(entry.Id);
        // The launch event report is not awaited, so the launch does not wait on it.
        _ = _session.RemoteCatalog.ReportEventAsync("launch", entry.Id);
        await Launcher.LaunchWithCurrentSettingsAsync();
    }

    private void OnCloseDetail(object sender, RoutedEventArgs e)
    {
        // Clearing _detailEntry also makes a pending status query in ShowServerDetail discard its
        // result.
        DetailPanel.Visibility = Visibility.Collapsed;
        _detailEntry = null;
    }

    private void OnDetailLink(object? sender, string url) => OpenUrl(url);

    private void OnDownloadLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Marks the event handled and opens the link through the shell instead.
        e.Handled = true;
        OpenUrl(e.Uri.ToString());
    }

    private static void OpenUrl(string url)
    {
        // Failures are only logged, since link clicks have no caller to report to.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { App.LogLine("打开链接失败：" + ex.Message); }
    }

    /// <summary>盯着游戏进程：退出后主页回到待机；非零退出码时收集崩溃报告并告诉玩家在哪；上报游玩时长。</summary>
    public void TrackGameProcess(Process process, string versionId, string versionDir)
    {
        // All per-launch state lives in locals captured by OnExited, so several tracked processes
        // do not share flags.
        var started = DateTime.Now;
        var handled = 0;
        // Read at launch, so changing the setting mid-game does not change whether the window
        // comes back.
        var toTray = _session.Settings.TrayAfterLaunch;
        if (toTray) Hide();
        void OnExited()
        {
            // Both the Exited event and the HasExited check below can call this; the exchange lets
            // only the first call through.
            if (Interlocked.Exchange(ref handled, 1) == 1) return;
            // Exited is raised on a thread-pool thread, so the UI work is posted to the
            // dispatcher.
            Dispatcher.InvokeAsync(() =>
            {
                Launcher.ResetLaunchStatus();
                if (toTray) ShowFromTray();
                var code = process.ExitCode;
                // Play time is whole seconds since TrackGameProcess was called, and it is reported
                // without awaiting.
                _ = _session.RemoteCatalog.ReportMetricAsync("play_time", (int)(DateTime.Now - started).TotalSeconds);
                // Exit code 0 is treated as a normal quit, and no crash report is collected.
                if (code == 0) return;
                // A null report means no crash log was found; otherwise its Directory is shown to
                // the player.
                var report = new CrashReportService().Collect(_session.GameRoot, versionId, versionDir);
                MessageWindow.Info(this, "游戏异常退出", report is { } r
                    ? $"游戏以退出码 {code} 结束，崩溃报告已收集到：\n{r.Directory}"
                    : $"游戏以退出码 {code} 结束，没有找到崩溃日志。");
            });
        }

        // Process raises Exited only when this is enabled.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => OnExited();
        // The game may already be gone before the handler is attached.
        if (process.HasExited) OnExited();
    }
}
