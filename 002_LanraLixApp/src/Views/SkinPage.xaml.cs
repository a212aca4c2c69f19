/*
 * Shows the current account's skin as a 3D model inside a WebView2 page, with a per-account local
 * skin override and a dark or sky backdrop. ReloadAsync drives the flow: it probes the WebView2
 * runtime once, sets up the control once, and navigates to HTML built by SkinPageHtml with the
 * bundled script inlined. It then resolves the skin through SkinService and posts a background
 * message and a skin message once the page reports page-ready or four seconds pass.
 * OnSkinWebMessage handles the page's replies, and PostToPage sends JSON the other way.
 * Overlapping reload requests collapse into one follow-up run.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using LanraLix.App.Services;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Views;

/// <summary>
/// 对应 mcsl2025 的 SkinView：离线账户本地换肤，展示正版号的皮肤与纤细模型。
/// 3D 渲染用 WebView2 里的 skinview3d（参照 mcsl2025 的 SkinView.tsx：鼠标拖动旋转、
/// 滚轮缩放）。加载顺序：loading 遮罩 + shell 立刻出来 → skinview3d
/// 只装载一次 → 皮肤图片拉好后只推一次消息进去。
/// </summary>
public partial class SkinPage
{
    private readonly AppSession _session = AppSession.Current;
    private readonly SkinService _skins = new();
    /// <summary>
    /// Set only after EnsureCoreWebView2Async succeeds and the message handler is attached. Later
    /// reloads skip that setup, and OnBackgroundChanged uses it to decide between posting a message
    /// and reloading.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// _busy marks a ReloadAsync in progress. Any request arriving meanwhile only sets
    /// _reloadQueued, and the finally block starts one more run, so several requests during one run
    /// produce a single follow-up.
    /// </summary>
    private bool _busy;
    private bool _reloadQueued;
    /// <summary>
    /// Raised while SyncBackgroundOptions sets the radio buttons, so OnBackgroundChanged ignores
    /// those programmatic changes and does not save settings or reload.
    /// </summary>
    private bool _suppressBackgroundPick;
    // WebView2 运行时没装时，CoreWebView2Environment.GetAvailableBrowserVersionString
    // 会返回空串或者后续抛异常——探测只做一次并缓存，缺失时整页换成指引提示。
    private bool _webViewRuntimeProbed;
    private bool _webViewRuntimeOk;
    private const string WebView2RuntimeUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    // 启动耗时日志：看是装 skinview3d / WebView2 慢，还是拉皮肤图慢
    private DateTime _pageShownAt;
    /// <summary>
    /// Recreated on every navigation and completed when the page posts page-ready.
    /// RunContinuationsAsynchronously keeps the awaiting reload from resuming inline inside the
    /// WebMessageReceived handler.
    /// </summary>
    private TaskCompletionSource<bool>? _pageReady;

    public SkinPage()
    {
        InitializeComponent();
        // The reload is queued on the dispatcher, so it touches the controls on the UI thread
        // whichever thread raises AccountChanged.
        _session.AccountChanged += (_, _) => Dispatcher.InvokeAsync(() => ReloadAsync());
        Loaded += async (_, _) =>
        {
            // The radio buttons are synced before the first reload so they match the saved setting
            // that the page is built with.
            SyncBackgroundOptions();
            await ReloadAsync();
        };
    }

    // 背景色对齐 mcsl2025 的 SkinBackground："dark" 深夜网格 / "sky" 天空草地，
    // 切换写入 launcher.json。
    private string CurrentBackground => _session.Settings.SkinBackground == "sky" ? "sky" : "dark";

    private void SyncBackgroundOptions()
    {
        _suppressBackgroundPick = true;
        DarkBackgroundOption.IsChecked = CurrentBackground == "dark";
        SkyBackgroundOption.IsChecked = CurrentBackground == "sky";
        _suppressBackgroundPick = false;
    }

    private void OnPickLocalSkin(object sender, System.Windows.RoutedEventArgs e)
    {
        var account = _session.CurrentAccount;
        // With no account there is nowhere to store the choice, so only the hint is shown and no
        // file dialog opens.
        if (account is null)
        {
            HintText.Text = "还没有账户：请先到启动页选择账户类型登录。";
            HintPanel.Visibility = System.Windows.Visibility.Visible;
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "选择皮肤文件（Minecraft 皮肤 PNG）",
            Filter = "Minecraft 皮肤 (*.png)|*.png|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The path is stored against the account. The reload that follows resolves the skin again,
        // which refreshes both the preview and the clear button.
        LocalSkinStore.Set(account, dialog.FileName);
        _ = ReloadAsync();
    }

    private void OnClearLocalSkin(object sender, System.Windows.RoutedEventArgs e)
    {
        var account = _session.CurrentAccount;
        if (account is not null)
        {
            // Passing null clears the stored path. The reload still runs without an account and
            // then only refreshes the texts.
            LocalSkinStore.Set(account, null);
        }
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Another reload is already running, so this request is recorded and replayed from that
        // run's finally block.
        if (_busy)
        {
            _reloadQueued = true;
            return;
        }
        _busy = true;
        var account = _session.CurrentAccount;
        AccountText.Text = account is null
            ? "还没有账户（请到启动页选择账户类型登录）"
            : $"{account.Name} · {account.Kind}";
        HintText.Text = "正在准备 3D 视图…";
        HintPanel.Visibility = System.Windows.Visibility.Visible;
        try
        {
            // One-time setup per page instance: runtime probe, control creation, backdrop colour
            // and message handler. On a missing runtime the return still passes through finally,
            // and later reloads show the same hint from the cached probe result.
            if (!_initialized)
            {
                // WebView2 运行时缺失：不做渲染兜底，给出安装提示，启动器其他功能照常可用。
                if (!WebViewRuntimeAvailable())
                {
                    ShowRuntimeMissingHint();
                    return;
                }
                await SkinView.EnsureCoreWebView2Async();
                // The empty control is given the theme colour from BackgroundColor, which matches
                // the page's loading backdrop.
                SkinView.DefaultBackgroundColor = BackgroundColor();
                // 先藏着画布：loading 遮罩盖住它，模型第一帧画出来再由页面撤遮罩。
                SkinView.Visibility = System.Windows.Visibility.Hidden;
                SkinView.CoreWebView2.WebMessageReceived += OnSkinWebMessage;
                _initialized = true;
            }

            // Start time for the first-frame duration that OnSkinWebMessage logs on skin-ready.
            _pageShownAt = DateTime.UtcNow;
            // 页面里装 skinview3d 是秒级操作：先把骨架页（渐变/草地/loading 遮罩）画出来，
            // 同时在 C# 侧拉皮肤图；等页面报告"监听器装好"之后收到 C# 的单条消息才建模。
            _pageReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Navigation starts before the skin is resolved, so the page loads its script while
            // the skin fetch below is still running.
            SkinView.NavigateToString(SkinPageHtml.Build(CurrentBackground, SkinViewScript.Value));

            // A null result means no skin was found or fetched, and the default skin is used
            // instead.
            var info = await _skins.ResolveAsync(account);
            string skinDataUri;
            bool isSlim;
            if (info is not null)
            {
                // The PNG bytes are inlined as a data URI, so the page needs no extra request for
                // a resolved skin.
                skinDataUri = "data:image/png;base64," + Convert.ToBase64String(info.SkinPng);
                isSlim = info.IsSlim;
            }
            else
            {
                // 拿不到正版皮肤/离线账户：用默认 Steve 皮肤（textures URL）
                skinDataUri = DefaultSkinDataUri();
                isSlim = false;
            }
            // 来源说明：远程皮肤打出来源地址，离线账户和本地换肤也写清楚。
            SourceText.Text = account is null
                ? "皮肤来源：未选择账户"
                : info is null
                    ? "皮肤来源：默认皮肤（该 ID 未在正版库中找到，或离线 / 未取到皮肤）"
                    : "皮肤来源：" + DescribeSource(info.Source)
                      + (isSlim ? "（纤细模型 Alex）" : "（经典模型 Steve）");
            // The clear button appears only while a local skin is stored for the account.
            ClearLocalSkinButton.Visibility = LocalSkinStore.Get(account) is null
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;

            // 稍等页面就绪再发：页面 skinview3d 装载得花数百毫秒，发得太早消息会丢。
            await Task.WhenAny(_pageReady.Task, Task.Delay(4000));
            // The page was built with the background of its start; one picked since then is
            // posted now that its listener exists.
            PostToPage(new { type = "background", background = CurrentBackground });
            // 页面就绪（或等待超时）后再让 3D 画布显示出来。
            SkinView.Visibility = System.Windows.Visibility.Visible;
            // Each navigation gets exactly one skin message. The page builds the viewer when it
            // arrives, and the loading overlay stays up until the model has meshes.
            PostToPage(new { type = "skin", url = skinDataUri, slim = isSlim });
            // Only the WPF hint is dismissed here. The in-page loading overlay is removed by the
            // page itself.
            HintPanel.Visibility = System.Windows.Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The full exception, stack included, goes to the log, while the hint shows only its
            // message.
            App.LogLine($"皮肤展示失败：{ex}");
            // Both the specific runtime exception and any message mentioning WebView2
            // (case-insensitive) count as a missing runtime and get the download hint instead of
            // the generic error.
            if (ex is WebView2RuntimeNotFoundException || ex.Message.IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ShowRuntimeMissingHint(ex);
            }
            else
            {
                HintPanel.Visibility = System.Windows.Visibility.Visible;
                HintText.Text = "无法加载 3D 皮肤视图：" + ex.Message
                    + "\n（当前网络不可用或皮肤图片拉取失败；3D 视图需要 WebView2 运行时）";
            }
        }
        finally
        {
            // The flag is cleared on every exit path, including the early return for a missing
            // runtime, so a failed run never blocks later reloads.
            _busy = false;
            if (_reloadQueued)
            {
                _reloadQueued = false;
                // The queued run is fire-and-forget and re-reads the current account and
                // background, so it shows the latest state whatever number of requests were
                // queued.
                _ = ReloadAsync();
            }
        }
    }

    private void OnSkinWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // 页面侧两个时刻：监听器装好(page-ready) → 模型第一帧已画(skin-ready)。
        // 首帧耗时打进日志，便于辨认"首次出图为什么慢"。
        try
        {
            // The page posts plain strings. Only page-ready and skin-ready are acted on, and
            // anything else is ignored.
            var message = e.TryGetWebMessageAsString();
            if (message == "page-ready")
            {
                // TrySetResult makes a repeated page-ready, or one arriving after the four-second
                // wait expired, harmless.
                _pageReady?.TrySetResult(true);
                // 监听器装好就显示画布，loading 遮罩留给页面去撤
                SkinView.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            if (message != "skin-ready")
            {
                return;
            }
            // Example: skin-ready arriving 1250 ms after navigation logs "1250 ms". The span
            // covers navigation, skin fetch, script load and the model's first frame.
            var ms = (DateTime.UtcNow - _pageShownAt).TotalMilliseconds;
            App.LogLine($"3D 皮肤首帧已渲染（{ms:0} ms）");
        }
        catch (Exception ex)
        {
            App.LogLine("皮肤页消息处理失败：" + ex.Message);
        }
    }

    /// <summary>把消息（皮肤、背景切换）发给已加载好的皮肤页。</summary>
    private void PostToPage(object payload)
    {
        try
        {
            // The null-conditional skips posting when no core exists yet. An anonymous object
            // serialises to JSON such as {"type":"background","background":"sky"}, which matches
            // the page's data.type checks.
            SkinView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
        catch (Exception ex)
        {
            App.LogLine("皮肤页推送消息失败：" + ex.Message);
        }
    }

    /// <summary>
    /// These two colours equal the page's --loading-bg values (#d8ecff and #1b1c1f), so the control
    /// and the loading overlay show the same colour.
    /// </summary>
    private System.Drawing.Color BackgroundColor() => CurrentBackground == "sky"
        ? System.Drawing.Color.FromArgb(0xD8, 0xEC, 0xFF)
        : System.Drawing.Color.FromArgb(0x1B, 0x1C, 0x1F);

    // 打开皮肤页前先探一次 WebView2 运行时：没装就直接换成提示，别白跑一次导航再失败
    private bool WebViewRuntimeAvailable()
    {
        // The probe result is cached for the page instance's lifetime, so a runtime installed
        // later is picked up only by a new page instance.
        if (_webViewRuntimeProbed)
        {
            return _webViewRuntimeOk;
        }
        _webViewRuntimeProbed = true;
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // A blank version string counts as no runtime, the same as an exception.
            _webViewRuntimeOk = !string.IsNullOrWhiteSpace(version);
            if (_webViewRuntimeOk)
            {
                App.LogLine("WebView2 运行时版本：" + version);
            }
        }
        catch (Exception ex)
        {
            // Because _webViewRuntimeProbed was set before the try, a failed probe is cached as
            // well and is not retried.
            _webViewRuntimeOk = false;
            App.LogLine("WebView2 运行时检测失败（按未安装处理）：" + ex.Message);
        }
        return _webViewRuntimeOk;
    }

    // WebView2 运行时缺失时不做渲染兜底，
    // 只给出安装提示（下载链接点了走默认浏览器），启动器其他功能照常可用。
    private void ShowRuntimeMissingHint(Exception? error = null)
    {
        // Other paths assign HintText.Text. The inlines are cleared so the message and a clickable
        // link can be built in its place.
        HintText.Inlines.Clear();
        HintText.Inlines.Add(new System.Windows.Documents.Run(
            "本机没有安装「Microsoft Edge WebView2 运行时」，3D 皮肤预览用不了。\n"));
        if (error is not null)
        {
            HintText.Inlines.Add(new System.Windows.Documents.Run("（" + error.Message + "）\n"));
        }
        var link = new System.Windows.Documents.Hyperlink(
            new System.Windows.Documents.Run("点这里下载 WebView2 运行时"))
        {
            ToolTip = WebView2RuntimeUrl
        };
        link.Click += (_, _) => OpenRuntimeDownloadPage();
        HintText.Inlines.Add(link);
        HintText.Inlines.Add(new System.Windows.Documents.Run(
            "\n装完重启启动器即可；服务器列表、启动游戏、资源下载都不受影响。"));
        HintPanel.Visibility = System.Windows.Visibility.Visible;
        // The WebView is hidden while the hint is shown.
        SkinView.Visibility = System.Windows.Visibility.Hidden;
    }

    private void OpenRuntimeDownloadPage()
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser. A failure is
            // only logged.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebView2RuntimeUrl)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            App.LogLine("打开 WebView2 下载页失败：" + ex.Message);
        }
    }

    // 远程皮肤来源是 http(s) 地址时只取主机名展示，避免把长 URL 塞进提示条；
    // 其它来源原样显示。
    private static string DescribeSource(string source)
        => source.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(source).Host : source;

    /// <summary>
    /// A manual reload rebuilds the page and resolves the skin again. If a reload is already
    /// running, it is queued.
    /// </summary>
    private void OnReload(object sender, System.Windows.RoutedEventArgs e)
        => _ = ReloadAsync();

    // 背景只是把网格/星点换成草地/天空：已建好皮肤页时切换不重新导航 WebView，
    // 选择写进 launcher.json 下次打开直接用同一套背景。
    private void OnBackgroundChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignore the changes made by SyncBackgroundOptions.
        if (_suppressBackgroundPick)
        {
            return;
        }
        // Only "sky" or "dark" is saved, and the setting is written before the page is updated.
        _session.Settings.SkinBackground = SkyBackgroundOption.IsChecked == true ? "sky" : "dark";
        _session.Settings.Save();
        // Once the page exists, the switch happens in place: the control colour changes and the
        // page toggles its bg-sky class without navigating. Otherwise a full reload builds the
        // page with the new backdrop.
        if (_initialized && SkinView.CoreWebView2 is not null)
        {
            SkinView.DefaultBackgroundColor = BackgroundColor();
            PostToPage(new { type = "background", background = CurrentBackground });
        }
        else
        {
            // 还没建过皮肤页：按新背景色导航
            _ = ReloadAsync();
        }
    }

    /// <summary>
    /// Used whenever SkinService returns no skin, including when no account is selected.
    /// </summary>
    private static string DefaultSkinDataUri()
        => "https://textures.minecraft.net/texture/31f477eb1a7beee631c2ca64d06f8f68fa93a3386d04452ab27f43acdf1b60cb";

    // 皮肤页脚本只从程序集资源读一次
    private static readonly Lazy<string> SkinViewScript = new(() =>
    {
        // A missing resource yields an empty script. The page still loads, but skinview3d is
        // undefined, so startViewer's catch writes the failure to the tip line and removes the
        // loading overlay.
        using var stream = typeof(SkinPage).Assembly.GetManifestResourceStream("LanraLix.App.Assets.skinview3d.bundle.js");
        if (stream is null)
        {
            return string.Empty;
        }
        using var reader = new StreamReader(stream);
        // The Lazy caches the text for every SkinPage instance, so the resource is read at most
        // once per process.
        return reader.ReadToEnd();
    });
}

/// <summary>
/// 皮肤页的骨架（参照 mcsl2025 的 SkinView.tsx）：一个 canvas、一个脚本块，
/// 页面壳（渐变 + 天空草地 + loading 遮罩）先当场画出来，
/// skinview3d 只装载这一次，皮肤图准备好之后 C# 发一条消息过来才建模/换肤。
/// 背景切换是页内行为：两套背景层常驻，切换只改类名，绝不重新导航。
/// </summary>
internal static class SkinPageHtml
{
    /// <summary>
    /// Builds the whole page as one string: CSS for both backdrops, the bundled script inlined
    /// verbatim, and a bridge script. That script posts page-ready, toggles bg-sky on a background
    /// message and builds the viewer on a skin message. Each frame it projects the model's lowest
    /// mesh point to place the shadow and turns the backdrop with the model's Y rotation. Example
    /// at 90°: the ground rotates 90°, the stars rotate 31.5° and shift 99px, and the sky shifts
    /// 198px. The overlay drops once meshes exist, or after 80 checks 100 ms apart.
    /// </summary>
    public static string Build(string background, string skinViewScript)
    {
        // Only "sky" selects the sky theme, and this value sets both the body class and the
        // script's initial bg.isSky. Any other value gives the dark grid.
        var isSky = background == "sky";
        // 双层结构的维护说明：
        // - 背景层 #sky / #ground / #shadow 是"天空草地"，#grid / #stars 是"深夜网格"，
        //   两组常驻，靠 body 的 bg-sky 类切换显隐，切背景只改类名，绝不重载页面。
        // - <canvas id="view"> 是 skinview3d 的渲染目标，只创建一次。
        // - #loading 是最上层覆盖（WebView2 是 HWND 承载的，WPF 控件盖不到它上面）。
        return @"<!DOCTYPE html>
<html>
<head>
  <meta charset=""utf-8"" />
  <style>
    html, body { margin:0; padding:0; height:100%; overflow:hidden; }
    /* 两套背景配色都用 CSS 变量：body.bg-sky 一挂上去就整体切换 */
    body {
      --loading-bg:#1b1c1f; --tip:#9aa0a6; --spinner-track:rgba(120,150,220,.25); --text:#9aa0a6;
      background:linear-gradient(180deg,#1b1c1f 0%,#232529 55%,#2b2d31 100%);
    }
    body.bg-sky {
      --loading-bg:#d8ecff; --tip:#3d4a5c; --spinner-track:rgba(43,127,255,.25); --text:#3d4a5c;
      background:linear-gradient(180deg,#6fa8ff 0%,#a9cdff 52%,#d8ecff 100%);
    }
    #stage { position:relative; width:100vw; height:100vh; overflow:hidden; }
    /* 明确层级：背景层(0) < 3D 画布(1) < 提示文字(2)，否则 WebView2 的合成层可能盖住模型 */
    #view { position:absolute; inset:0; width:100%; height:100%; display:block; z-index:1; }

    /* 深夜网格：远处淡出的透视网格 */
    #grid { position:absolute; left:-30%; right:-30%; bottom:-4%; height:44%;
            z-index:0;
            background-image:linear-gradient(rgba(175,200,245,.55) 1px, transparent 1px),
                             linear-gradient(90deg, rgba(175,200,245,.55) 1px, transparent 1px);
            background-size:64px 64px;
            transform:perspective(320px) rotateX(63deg); transform-origin:bottom center;
            -webkit-mask-image:linear-gradient(to top, rgba(0,0,0,1) 0%, rgba(0,0,0,.45) 55%, transparent 94%);
            mask-image:linear-gradient(to top, rgba(0,0,0,1) 0%, rgba(0,0,0,.45) 55%, transparent 94%); }
    #stars { position:absolute; inset:0; pointer-events:none; z-index:0; }
    .star { position:absolute; width:2px; height:2px; border-radius:50%; background:#fff;
            opacity:.5; animation:twinkle 3.4s infinite ease-in-out; }
    @keyframes twinkle { 0%,100% { opacity:.18; } 50% { opacity:.9; } }

    /* 天空草地：方块草皮 + 脚下阴影 */
    #sky { position:absolute; left:-25%; right:-25%; top:-8%; bottom:-8%; z-index:0;
           background-image:linear-gradient(180deg,#6fa8ff 0%,#a9cdff 52%,#d8ecff 100%);
           background-size:200% 100%; background-position-x:0; }
    #ground { position:absolute; left:-55%; right:-55%; bottom:0; height:32%;
              z-index:0;
              background-color:#7cb85c;
              background-image:linear-gradient(rgba(0,0,0,.16) 1px, transparent 1px),
                               linear-gradient(90deg, rgba(0,0,0,.16) 1px, transparent 1px);
              background-size:56px 56px;
              transform:perspective(340px) rotateX(64deg); transform-origin:bottom center; }
    #shadow { position:absolute; left:50%; top:88%; width:190px; height:46px; margin-left:-95px; margin-top:-23px;
              z-index:0;
              border-radius:50%; background:radial-gradient(closest-side, rgba(0,0,0,.5), rgba(0,0,0,0));
              pointer-events:none; }

    /* 两套背景层常驻，靠 body 的 bg-sky 类切换（切换时不用重新导航） */
    #sky, #ground, #shadow { display:none; }
    body.bg-sky #sky, body.bg-sky #ground, body.bg-sky #shadow { display:block; }
    #grid, #stars { display:none; }
    body:not(.bg-sky) #grid, body:not(.bg-sky) #stars { display:block; }

    #tip { position:absolute; left:12px; bottom:10px; color:var(--tip);
           z-index:2; font:12px ""Microsoft YaHei"",sans-serif; }

    /* loading 层：模型第一帧画出来之前盖住画布。
       放在页面里而不是 WPF 层：WebView2 是 HWND 承载的，WPF 控件盖不到它上面（airspace）。 */
    #loading { position:absolute; inset:0; z-index:5; display:flex; flex-direction:column;
               align-items:center; justify-content:center; gap:12px;
               background:var(--loading-bg);
               transition:opacity .3s ease; }
    #loading.done { opacity:0; pointer-events:none; }
    #loading .spinner { width:34px; height:34px; border-radius:50%;
               border:3px solid var(--spinner-track);
               border-top-color:#2B7FFF; animation:spin .9s linear infinite; }
    #loading .text { font:12px ""Microsoft YaHei"",sans-serif; color:var(--text); }
    @keyframes spin { to { transform:rotate(360deg); } }
  </style>
</head>
<body class=""" + (isSky ? "bg-sky" : string.Empty) + @""">
  <div id=""stage"">
    <div id=""sky""></div>
    <div id=""ground""></div>
    <div id=""shadow""></div>
    <div id=""grid""></div>
    <div id=""stars""></div>
    <canvas id=""view""></canvas>
    <div id=""tip"">按住鼠标左键拖动可旋转，滚轮缩放</div>
    <div id=""loading"">
      <div class=""spinner""></div>
      <div class=""text"" id=""loading-text"">正在准备 3D 视图…</div>
    </div>
  </div>
" + "  <script>" + skinViewScript + @"</script>
  <script>
    (function () {
      const bridge = (window.chrome && window.chrome.webview) ? window.chrome.webview : null;

      // ---- 背景切换（页内切，不重新导航）----
      const bg = { isSky: " + (isSky ? "true" : "false") + @" };
      function setBackground(name) {
        bg.isSky = (name === 'sky');
        document.body.classList.toggle('bg-sky', bg.isSky);
      }

      // ---- loading 控制 ----
      const loadingEl = document.getElementById('loading');
      const loadingText = document.getElementById('loading-text');
      let loadingHidden = false;
      function hideLoading() {
        if (loadingHidden) { return; }
        loadingHidden = true;
        if (loadingEl) {
          loadingEl.classList.add('done');
          setTimeout(function () { if (loadingEl.parentNode) { loadingEl.parentNode.removeChild(loadingEl); } }, 320);
        }
        // 通知父窗口（C# 侧记一行日志，方便排查""一直转圈""）
        try { if (bridge) { bridge.postMessage('skin-ready'); } } catch (err) { }
      }

      let viewer = null;

      // ---- 建 3D 视图（等 C# 把皮肤推过来才走这里）----
      function startViewer(skinUrl, isSlim) {
        try {
          const canvas = document.getElementById('view');
          viewer = new skinview3d.SkinViewer({
            canvas: canvas,
            width: window.innerWidth,
            height: window.innerHeight,
            skin: skinUrl,
            model: isSlim ? 'slim' : 'auto'
          });
          viewer.animation = new skinview3d.WalkingAnimation();
          viewer.animation.speed = 0.6;
          viewer.controls.enableZoom = true;

          // 模型第一帧真正画出来（playerObject 里已经有网格）再撤 loading；
          // 最多等 8 秒兜底，避免异常情况下一直转圈。
          let bootTries = 0;
          (function waitForModel() {
            bootTries++;
            const player = viewer.playerObject;
            const hasMesh = !!(player && player.children && player.children.length > 0);
            if (hasMesh) {
              // 等两帧，确保已经合成到画布上
              requestAnimationFrame(function () { requestAnimationFrame(hideLoading); });
              return;
            }

            if (bootTries > 80) { hideLoading(); return; }
            setTimeout(waitForModel, 100);
          })();

          // 深夜网格的星点（只在没有星点时建一次）
          const stars = document.getElementById('stars');
          if (stars && stars.childElementCount === 0) {
            for (let i = 0; i < 110; i++) {
              const star = document.createElement('div');
              star.className = 'star';
              star.style.left = (Math.random() * 100).toFixed(2) + '%';
              star.style.top = (Math.random() * 62).toFixed(2) + '%';
              star.style.animationDelay = (Math.random() * 3.4).toFixed(2) + 's';
              star.style.opacity = (0.2 + Math.random() * 0.6).toFixed(2);
              stars.appendChild(star);
            }
          }

          // 背景跟随拖拽旋转：地面同向转动，星点/天空做视差位移
          const shadow = document.getElementById('shadow');
          const groundLayer = document.getElementById('ground');
          const gridLayer = document.getElementById('grid');
          const starsLayer = document.getElementById('stars');
          const skyLayer = document.getElementById('sky');
          function syncShadow() {
            if (shadow && viewer && viewer.camera) {
              const Vector3 = viewer.camera.position.constructor;
              let feetY = -12;
              const player = viewer.playerObject;
              if (player && player.traverse) {
                let lowest = Infinity;
                player.traverse(function (o) {
                  if (!o.isMesh || !o.geometry) { return; }
                  if (!o.geometry.boundingBox) { o.geometry.computeBoundingBox(); }
                  const bb = o.geometry.boundingBox;
                  if (!bb) { return; }
                  const corners = [
                    [bb.min.x, bb.min.y, bb.min.z], [bb.max.x, bb.min.y, bb.min.z],
                    [bb.min.x, bb.min.y, bb.max.z], [bb.max.x, bb.min.y, bb.max.z]
                  ];
                  for (let i = 0; i < corners.length; i++) {
                    const p = new Vector3(corners[i][0], corners[i][1], corners[i][2]);
                    o.localToWorld(p);
                    if (p.y < lowest) { lowest = p.y; }
                  }
                });
                if (lowest < Infinity) { feetY = lowest; }
              }
              const feet = new Vector3(0, feetY, 0);
              feet.project(viewer.camera);
              const rect = canvas.getBoundingClientRect();
              shadow.style.left = ((feet.x * 0.5 + 0.5) * rect.width).toFixed(1) + 'px';
              shadow.style.top = ((-feet.y * 0.5 + 0.5) * rect.height).toFixed(1) + 'px';
            }

            if (viewer && viewer.playerWrapper) {
              const degrees = viewer.playerWrapper.rotation.y * 180 / Math.PI;
              const ground = bg.isSky ? groundLayer : gridLayer;
              if (ground) {
                ground.style.transform =
                  'perspective(' + (bg.isSky ? 340 : 320) + 'px) rotateX(' + (bg.isSky ? 64 : 63) + 'deg) rotateZ(' +
                  degrees.toFixed(2) + 'deg)';
              }
              if (starsLayer && !bg.isSky) {
                starsLayer.style.transform =
                  'rotate(' + (degrees * 0.35).toFixed(2) + 'deg) scale(1.6) translateX(' + (degrees * 1.1).toFixed(1) + 'px)';
              }
              if (skyLayer && bg.isSky) {
                skyLayer.style.backgroundPositionX = (degrees * 2.2).toFixed(1) + 'px';
              }
            }
            window.requestAnimationFrame(syncShadow);
          }
          window.requestAnimationFrame(syncShadow);

          window.addEventListener('resize', function () { viewer.setSize(window.innerWidth, window.innerHeight); });
        } catch (e) {
          document.getElementById('tip').textContent = '3D 渲染失败：' + e.message + '（脚本未加载成功？）';
          hideLoading();
        }
      }

      // ---- 接收 C# 的推送 ----
      if (bridge) {
        bridge.addEventListener('message', function (ev) {
          let data = ev.data;
          if (typeof data === 'string') {
            try { data = JSON.parse(data); } catch (e) { return; }
          }
          if (!data || !data.type) { return; }

          if (data.type === 'background') {
            setBackground(data.background);
            return;
          }

          if (data.type === 'skin') {
            if (loadingText) { loadingText.textContent = '正在加载 3D 模型…'; }
            startViewer(data.url, !!data.slim);
          }
        });
      }

      // 监听器装好了：让 C# 放心推皮肤（发早了会丢）
      try { if (bridge) { bridge.postMessage('page-ready'); } } catch (err) { }
    })();
  </script>
</body>
</html>";
    }
}
