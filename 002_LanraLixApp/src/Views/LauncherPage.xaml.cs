/*
 * Drives the launcher home page: switching account type and logging in, a rotating tip, the hot
 * server list with an optional sponsored slot, the recent-servers strip, and the launch button.
 * Accounts, settings, the catalog, the store and the launch services all come from the shared
 * AppSession. Most server handlers write the chosen address into Settings.DefaultServerAddress and
 * then go through DoLaunchAsync. DoLaunchAsync holds the _busy flag while LaunchCoreAsync checks
 * the account, version, Java, memory and server reachability, in that order, before calling the
 * launch service. Status text goes through SetHint, which moves to the UI thread and raises
 * HintChanged for the main window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LanraLix.App.Ads;
using LanraLix.App.Services;
using LanraLix.Core.Compat;
using LanraLix.Core.Launcher;
using LanraLix.Core.Models;
using LanraLix.Core.Networking;
using LanraLix.Core.Protocol;
using LanraLix.Core.Services;
using Progress = System.Progress<LanraLix.Core.Launcher.InstallProgress>;

namespace LanraLix.App.Views
{
    public partial class LauncherPage : UserControl
    {
        /// <summary>
        /// The index order here is the item order of AccountBox, so a SelectedIndex maps straight
        /// back to an entry. AccountKind.离线 is not listed, so SelectAccountTypeFor clears the
        /// selection (index -1) for offline accounts.
        /// </summary>
        private static readonly (string Text, AccountKind Kind)[] AccountTypes =
        {
            ("微软正版", AccountKind.微软),
            ("外置登录", AccountKind.外置),
            ("统一通行证", AccountKind.统一通行证),
        };

        /// <summary>
        /// The page reads and writes accounts, settings, the catalog and the launch services only
        /// through this shared session object.
        /// </summary>
        private readonly AppSession _session = AppSession.Current;
        private readonly SkinService _skins = new();
        /// <summary>
        /// Changes TipText every 10 seconds once Loaded has started it. OnNextTip restarts the
        /// timer, so a manual skip gets a full interval before the next automatic change.
        /// </summary>
        private readonly DispatcherTimer _tipTimer = new() { Interval = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// True from the start of DoLaunchAsync until its finally block. OnLaunchHotServer and
        /// DoLaunchAsync both return at once while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>「一键连接」时置为「启动中…」的那个按钮。</summary>
        private Button? _busyButton;
        /// <summary>
        /// Set while code changes AccountBox.ItemsSource or SelectedIndex. OnAccountTypeSelected
        /// then ignores those SelectionChanged events instead of treating them as user choices that
        /// open login or switcher windows.
        /// </summary>
        private bool _suppressAccountType;
        /// <summary>
        /// Loaded fires again whenever the page re-enters the visual tree. This flag keeps the
        /// one-time setup (account types, tip timer, first-run login) from running twice.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Holds every catalog entry that has an address, ordered by heat. BuildHotCandidates
        /// rebuilds it, and RefreshHotListAsync filters it without reloading the catalog.
        /// </summary>
        private List<ServerEntry> _hotCandidates = new();

        /// <summary>「最近玩过的服务器」最多显示几项。</summary>
        private const int MaxRecentServers = 6;

        /// <summary>顶栏「最近玩过的服务器」当前选中的目标（服务器 ID）；null = 没选中，启动时按默认服务器地址启动。</summary>
        private string? _selectedRecentId;
        /// <summary>
        /// Makes RestoreRecentSelection act only on the first recent-server load of this page, so
        /// later reloads don't overwrite a selection the user has since changed.
        /// </summary>
        private bool _recentSelectionRestored;

        public LauncherPage()
        {
            InitializeComponent();

            // Both subscriptions go through the dispatcher, so the handlers can touch controls
            // whichever thread raises the event.
            _session.AccountChanged += (_, _) => Dispatcher.InvokeAsync(RefreshIdentity);
            _session.RemoteCatalog.UpdateReady += _ => Dispatcher.InvokeAsync(() =>
            {
                // A catalog update can affect both lists, so hot and recent servers are rebuilt
                // together.
                LoadHotServers();
                LoadRecentServersAsync();
            });

            Loaded += async (_, _) =>
            {
                if (!_initialized)
                {
                    _initialized = true;
                    BuildAccountTypes();
                    TipText.Text = _session.Tips.Next();
                    _tipTimer.Tick += (_, _) => TipText.Text = _session.Tips.Next();
                    _tipTimer.Start();
                    // Awaited before RefreshIdentity below, so on first run the identity shown
                    // already includes an account created in the login dialog.
                    await EnsureAccountAsync(isFirstRun: true);
                }
                // These steps run on every Loaded, so coming back from another page picks up
                // settings, Java and catalog changes made there.
                RefreshIdentity();
                _session.EnsureJavaRestored();
                ReloadFromSettings();
                LoadHotServers();
                LoadRecentServersAsync();
            };
        }

        /// <summary>关闭游戏后复位启动提示（进度条 + 状态文字），让主页恢复待机状态。</summary>
        public void ResetLaunchStatus()
        {
            Progress.Visibility = Visibility.Collapsed;
            // The value is reset as well, so the next launch's bar starts empty rather than at the
            // 100 left by a successful start.
            Progress.Value = 0;
            SetHint(null);
        }

        public void ReloadFromSettings()
        {
            // A missing version becomes an empty id, so the Java requirement lookups still receive
            // a string.
            var versionId = _session.CurrentVersionId ?? string.Empty;
            var wantedJava = JavaRuntimeService.RequiredFeatureVersion(_session.GameRoot, versionId);
            var allowsNewer = JavaRuntimeService.AllowsNewerJava(versionId);
            var javaName = _session.CurrentJava?.DisplayName ?? "未选择";
            if (_session.CurrentJava is { } chosen)
            {
                // Example: an old version (allowsNewer false) with Java 17 gets the Java 8 note. A
                // newer version that needs 17, running Java 11, gets the needs-17 note. A matching
                // Java adds nothing.
                if (!allowsNewer && chosen.MajorVersion != 8)
                    javaName += "（老版本必须 Java 8）";
                else if (allowsNewer && chosen.MajorVersion < wantedJava)
                    javaName += $"（本版本需要 Java {wantedJava}）";
            }
            LaunchSummaryText.Text =
                $"版本：{_session.CurrentVersionId ?? "未选择"}　Java：{javaName}　" +
                $"内存：{_session.Settings.MaxMemoryMb} MB　版本隔离：{(_session.Settings.VersionIsolation ? "开" : "关")}";

            var addr = _session.Settings.DefaultServerAddress;
            // Blank or whitespace-only addresses count as unset.
            ServerHintText.Text = string.IsNullOrWhiteSpace(addr)
                ? "未设置默认服务器（可在设置页填写，或点右侧推荐服务器的「启动」）"
                : $"启动后会进入：{addr}";
        }

        /// <summary>把「正在做什么」这行文字抬给主窗口显示在标题栏下方——它只属于账户/版本/启动这块，
        /// 所以不该出现在发现服务器、最近游玩等页面里（那是全局状态栏的事）。</summary>
        public event Action<string>? HintChanged;

        private void SetHint(string? text)
        {
            // Progress reports and game log updates can arrive from other threads. This re-posts
            // the call to the UI thread before ProgressText is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(() => SetHint(text));
                return;
            }
            // null clears the text, and the main window receives an empty string rather than null.
            var value = text ?? string.Empty;
            ProgressText.Text = value;
            HintChanged?.Invoke(value);
        }

        /// <summary>把服务器地址设为默认直连地址并刷新启动摘要。</summary>
        public void PrefillServer(string address)
        {
            // Saving makes the address survive restarts. It is the address that LaunchCoreAsync,
            // ResolveRecentLaunchTarget and RecordLaunchHistory read later.
            _session.Settings.DefaultServerAddress = address;
            _session.Settings.Save();
            ReloadFromSettings();
        }

        /// <summary>按当前设置直接启动游戏。</summary>
        public Task LaunchWithCurrentSettingsAsync() => DoLaunchAsync();

        /// <summary>A launch (its checks, Java download and game start) is running.</summary>
        public bool IsLaunching => _busy;

        // ===== 账户类型（只负责切换，登录入口放在登录窗口里）=====

        private void BuildAccountTypes()
        {
            // Setting ItemsSource can change the selection and raise SelectionChanged, which is
            // why the suppress flag wraps it.
            _suppressAccountType = true;
            AccountBox.ItemsSource = AccountTypes.Select(t => t.Text).ToList();
            _suppressAccountType = false;
            SelectAccountTypeFor(_session.CurrentAccount?.Kind);
        }

        private void SelectAccountTypeFor(AccountKind? kind)
        {
            _suppressAccountType = true;
            // Example: a 外置 account gives index 1. An offline account, or no account, gives -1,
            // which leaves the box empty.
            AccountBox.SelectedIndex = kind is null
                ? -1
                : Array.FindIndex(AccountTypes, t => t.Kind == kind.Value);
            _suppressAccountType = false;
        }

        /// <summary>刷新账户名称/类别及用于头像的名字首字母。</summary>
        private void RefreshIdentity()
        {
            var account = _session.CurrentAccount;
            UserNameText.Text = account?.Name ?? "未登录";
            // The patterns are tried in order. Any kind not named above the last arm, including
            // 微软, gets the last arm's text.
            UserTypeText.Text = account switch
            {
                null => "选择上方账户类型后会自动弹出登录窗口",
                { Kind: AccountKind.离线 } => "离线账户",
                { Kind: AccountKind.外置 } => $"外置登录 · {account.ServerUrl}",
                { Kind: AccountKind.统一通行证 } => "统一通行证",
                _ => "微软正版账户",
            };
            // Takes the first UTF-16 character in upper case, so "steve" shows "S".
            // RefreshAvatarAsync may later replace it with the skin head.
            AvatarText.Text = string.IsNullOrWhiteSpace(account?.Name)
                ? "?" : account.Name.Substring(0, 1).ToUpperInvariant();
            // Not awaited: the skin lookup runs in the background and only sets AvatarImage when
            // it finishes.
            _ = RefreshAvatarAsync(account);

            // Keeps the account type box in step with the current account. The suppress flag in
            // SelectAccountTypeFor stops this from reopening a login window.
            SelectAccountTypeFor(account?.Kind);
        }

        /// <summary>下载皮肤、裁出头像换掉名字首字母。查不到就留着首字母。</summary>
        private async Task RefreshAvatarAsync(AccountProfile? account)
        {
            if (account is null)
            {
                AvatarImage.Source = null; // 头像图（若有）直接隐藏，留首字母
                return;
            }
            System.Windows.Media.ImageSource? head = null;
            try
            {
                // Any failure while resolving the skin or cutting out the head gives null, which
                // leaves the initial letter visible.
                var skin = await _skins.ResolveAsync(account);
                head = skin is null ? null : SkinHead.FromSkin(skin.SkinPng);
            }
            catch
            {
                head = null;
            }
            // InvokeAsync makes sure the image is assigned on the UI thread, whatever thread the
            // await resumed on.
            await Dispatcher.InvokeAsync(() => AvatarImage.Source = head);
        }

        private void OnAccountTypeSelected(object sender, SelectionChangedEventArgs e)
        {
            // The bounds check ignores any index that does not map into AccountTypes.
            if (_suppressAccountType || AccountBox.SelectedIndex < 0 ||
                AccountBox.SelectedIndex >= AccountTypes.Length)
                return;

            var (text, kind) = AccountTypes[AccountBox.SelectedIndex];
            // There are three cases, by how many saved accounts share the chosen kind: more than
            // one opens the switcher, exactly one switches without a dialog, and none opens the
            // login window.
            var existing = _session.AccountList.Where(a => a.Kind == kind).ToList();
            // Whenever the user cancels a window, the box is reset to the current account's kind,
            // so it doesn't keep showing a kind that isn't in use.
            if (existing.Count > 1)
            {
                // 已经有多个账号：弹账号列表切换。
                if (OpenSwitcher()) RefreshIdentity();
                else SelectAccountTypeFor(_session.CurrentAccount?.Kind);
            }
            else
            {
                var sameKind = existing.FirstOrDefault();
                if (sameKind is not null)
                {
                    // 仅有一个：直接切换，无需再弹窗
                    _session.CurrentAccount = sameKind;
                    RefreshIdentity();
                    SetStatus($"已切换到 {text} 账户：{sameKind.Name}");
                }
                else if (OpenLogin(kind))
                {
                    RefreshIdentity();
                }
                else
                {
                    SelectAccountTypeFor(_session.CurrentAccount?.Kind);
                }
            }
        }

        private bool OpenLogin(AccountKind kind)
        {
            var window = new LoginWindow(kind) { Owner = Window.GetWindow(this) };
            // Only a true dialog result counts as a login. Closing or cancelling leaves the
            // current account as it was and returns false.
            if (window.ShowDialog() != true) return false;
            RefreshIdentity();
            SetStatus($"登录成功：{_session.CurrentAccount?.DisplayText}");
            return true;
        }

        /// <summary>打开账号列表（类似正式版 / 第三方启动器 的账号切换），用于多账号管理与切换。</summary>
        private bool OpenSwitcher()
        {
            var window = new AccountSwitcherWindow { Owner = Window.GetWindow(this) };
            var changed = window.ShowDialog() == true;
            RefreshIdentity();
            // A change reported without a SwitchedTo account produces no status message.
            if (changed && window.SwitchedTo is not null)
                SetStatus($"已切换到 {window.SwitchedTo.DisplayText}");
            else if (!changed)
                SetStatus("已关闭账号列表。");
            return changed;
        }

        private void OnSwitchAccount(object sender, RoutedEventArgs e) => OpenSwitcher();

        /// <summary>没有当前账户时提示登录；允许离线登录的版本直接弹出离线账户的登录窗口。</summary>
        private Task<bool> EnsureAccountAsync(bool isFirstRun = false)
        {
            // Completes synchronously because the login dialog is modal. The Task only wraps the
            // bool result for callers that await it.
            if (_session.CurrentAccount != null) return Task.FromResult(true);

            // 公开版要求用户自己登录真实账号，不再自动弹出「起个名字」的离线账户窗口。
            if (!AppEdition.AllowsOfflineLogin)
            {
                // Without offline login the page cannot create an account by itself, so it reports
                // false and LaunchCoreAsync stops.
                SetStatus("还没有登录：请先在上方选择「微软正版 / 外置登录 / 统一通行证」并完成登录。");
                return Task.FromResult(false);
            }

            SetStatus(isFirstRun ? "首次启动，请先创建一个离线账户。" : "还没有账户，请先登录。");
            return Task.FromResult(OpenLogin(AccountKind.离线));
        }

        private void SetStatus(string text) => SetHint(text);

        /// <summary>
        /// Game log lines come from the launch service's callback. They are posted to the
        /// dispatcher here rather than shown directly.
        /// </summary>
        private void SetStatusFromGameLog(string text) =>
            Dispatcher.InvokeAsync(() => SetStatus(text));

        private void Report(InstallProgress progress)
        {
            Progress.Visibility = Visibility.Visible;
            // A negative percentage leaves the bar where it was, so a stage without a known
            // percentage doesn't reset it.
            if (progress.Percentage >= 0) Progress.Value = progress.Percentage;
            // 百分比条 + 速度/体积文字
            var bar = ProgressFormat.Metrics(progress);
            // Builds the hint from up to three parts joined by " · ": Stage, Detail and the
            // metrics text. For example, Stage S, Detail D and metrics M give "S · D · M", and
            // with no Detail the result is "S · M".
            var detail = bar is null
                ? progress.Detail
                : progress.Detail is null ? bar : $"{progress.Detail} · {bar}";
            SetHint(detail is null ? progress.Stage : $"{progress.Stage} · {detail}");
        }

        private void OnNextTip(object sender, RoutedEventArgs e)
        {
            _tipTimer.Stop();
            TipText.Text = _session.Tips.Next();
            _tipTimer.Start();
        }

        // ===== 热门服务器：从服务器热度榜里取前 10（你的收藏 + 全国服聚合）=====

        private async void LoadHotServers()
        {
            // This is async void with a catch-all because callers fire it and move on. Any
            // exception keeps the list that is already shown.
            try
            {
                // Sponsored slots are refreshed first, so RefreshHotListAsync sees the current
                // ads.
                if (AppEdition.ShowsAds) await _session.Ads.RefreshAsync();
                BuildHotCandidates();
                await RefreshHotListAsync();
            }
            catch
            {
                // 加载失败时保留上一次已显示的列表
            }
        }

        /// <summary>
        /// Re-filters only the cached candidates, so new ads appear without reloading the catalog.
        /// </summary>
        public void NotifyAdsUpdated() => _ = RefreshHotListAsync();

        /// <summary>热门与最近玩过的服务器从目录缓存重新加载。</summary>
        public void ReloadFromCache()
        {
            LoadHotServers();
            _ = LoadRecentServersAsync();
        }

        /// <summary>只缓存候选服务器（热度榜 + 收藏 + 其余服务器去重）；真正的排序与筛选在
        /// <see cref="RefreshHotListAsync"/> 里做，那样切换「全部 / 国内」等选项时不用重查一遍名录。</summary>
        private void BuildHotCandidates()
        {
            // Entries without an address can't be launched, so they never enter the candidate
            // pool.
            var all = _session.Catalog.LoadEntries().Where(e => e.HasAddress).ToList();
            var favoriteIds = all.Where(e => _session.Store.IsFavorite(e.Id)).Select(e => e.Id).ToList();

            var serverHeat = _session.RemoteCatalog.HeatRanking; // 全国服聚合
            var ranked = new List<string>();
            // Example: server heat A 5.0 and B 4.0, where B is a favourite. B scores 6.0 and ranks
            // above A. At most 40 ids are taken, and favourites outside those 40 are appended
            // after them.
            if (serverHeat.Count > 0)
            {
                var favorites = favoriteIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
                ranked.AddRange(serverHeat
                    .OrderByDescending(x => x.Score + (favorites.Contains(x.Id) ? 2.0 : 0))
                    .Take(40)
                    .Select(x => x.Id));
                // The comparison ignores case, matching how favourite and heat ids are compared
                // above.
                ranked.AddRange(favoriteIds.Where(id => !ranked.Contains(id, StringComparer.OrdinalIgnoreCase)));
            }
            else
            {
                // With no remote heat data, the local HeatService ranking is used instead, also
                // limited to 40.
                ranked.AddRange(HeatService.Current.Ranking(favoriteIds, top: 40).Select(x => x.ServerId));
            }

            var ordered = new List<ServerEntry>();
            foreach (var id in ranked)
            {
                // Ids with no matching addressed entry are dropped. When the catalog holds the
                // same id twice, the first entry wins.
                var match = all.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
                if (match is not null && !ordered.Contains(match)) ordered.Add(match);
            }
            // Every remaining addressed entry follows the ranked ones, 国内 first and then by name.
            // This lets a tab filter still find up to 10 servers when few are ranked.
            ordered.AddRange(all.Where(e => !ordered.Contains(e))
                .OrderByDescending(e => e.Region == "国内").ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase));
            _hotCandidates = ordered;
        }

        /// <summary>
        /// The IsLoaded and null checks skip events raised while the XAML is still being built,
        /// before the list and its content are ready.
        /// </summary>
        private void OnHotFilterChanged(object sender, RoutedEventArgs e) { if (IsLoaded && HotServerList is not null) _ = RefreshHotListAsync(); }

        private void OnHotTabChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded && HotServerList is not null) _ = RefreshHotListAsync(); }

        /// <summary>按「国内 / 境外」选项和当前标签（全部 / 原版 / 模组服 / 小游戏 / RPG / 生存）取前 10。</summary>
        private async Task RefreshHotListAsync()
        {
            IEnumerable<ServerEntry> pool = _hotCandidates;
            // Unless overseas servers are allowed, only entries whose Region is exactly 国内 remain.
            if (!(HotShowOverseas.IsChecked == true)) pool = pool.Where(e => e.Region == "国内");

            // The tab index picks the filter: 1 keeps the 原版 loader, 2 keeps mod servers (by
            // category or any loader other than 原版), 3 to 5 filter by category, and any other
            // index, including 0, keeps everything.
            pool = HotCategoryTabs.SelectedIndex switch
            {
                1 => pool.Where(e => e.Loader == "原版"),
                2 => pool.Where(e => e.Categories.Contains("模组服") || e.Loader != "原版"),
                3 => pool.Where(e => e.Categories.Contains("小游戏")),
                4 => pool.Where(e => e.Categories.Contains("RPG")),
                5 => pool.Where(e => e.Categories.Contains("生存")),
                _ => pool,
            };

            // Ranks are 1-based positions after filtering, so rank 1 is the first server shown,
            // not its position in the overall ranking.
            var top = pool.Take(10)
                .Select((e, i) => new HotServerItem(e, i + 1))
                .ToList();

            // 「全部」页第 1 位插入赞助位。
            if (AppEdition.ShowsAds && HotCategoryTabs.SelectedIndex == 0)
            {
                // Only the 全部 tab shows the sponsored slot. It goes in front with rank 0, so the
                // list can hold 11 items.
                var ad = _session.Ads.ForSlot("home_hot_top", 1).FirstOrDefault();
                if (ad is not null)
                {
                    // An ad whose server isn't among the candidates gets a built-in entry. A blank
                    // ServerId becomes ad-{CampaignId}, and a missing port falls back to 25565,
                    // the default Minecraft port.
                    var entry = _hotCandidates.FirstOrDefault(e =>
                        string.Equals(e.Id, ad.ServerId, StringComparison.OrdinalIgnoreCase))
                        ?? new ServerEntry
                        {
                            Id = string.IsNullOrWhiteSpace(ad.ServerId) ? $"ad-{ad.CampaignId}" : ad.ServerId!,
                            Name = ad.Title,
                            Address = ad.ServerIp ?? string.Empty,
                            Port = ad.ServerPort ?? 25565,
                            Description = ad.Description ?? string.Empty,
                            IsBuiltIn = false,
                        };
                    top.Insert(0, new HotServerItem(entry, 0) { Ad = ad });
                    // The exposure report runs in the background and is sent after a one-second
                    // delay.
                    _ = ReportHotAdExposureAsync(top[0]);
                }
            }

            // The list is shown before any status query, so it appears at once. Icons are then
            // filled in one server at a time, and a failure on one server leaves its placeholder.
            HotServerList.ItemsSource = top;

            foreach (var item in top)
            {
                if (item.IsAd) continue;
                try
                {
                    if (await _session.QueryStatusAsync(item.Entry) is { } status) item.ApplyIcon(status);
                }
                catch { /* 逐项失败时保留默认占位 */ }
            }
        }

        /// <summary>一键连接：把所选热门服务器的直连地址（启用了优选线路就用优选线路）
        /// 设为默认服务器地址，再自动启动。</summary>
        private async void OnLaunchHotServer(object sender, RoutedEventArgs e)
        {
            // A request made while a launch is running is ignored. The Tag on the clicked element
            // carries the HotServerItem.
            if (sender is not FrameworkElement { Tag: HotServerItem item } || _busy) return;
            if (item.Ad is not null)
            {
                _session.Ads.Report(item.Ad, "click_join");
            }
            // Stored before the version check, so SetLaunchingUi (called later by DoLaunchAsync)
            // also relabels this card's button. It is cleared on the early return so an unrelated
            // launch won't touch that button.
            _busyButton = sender as Button;

            // 先换到服务器对应的兼容版本（会下载，有进度提示）。
            if (Window.GetWindow(this) is MainWindow window &&
                !await window.EnsureCompatibleVersionAsync(item.Entry, item.Name))
            {
                _busyButton = null;
                return;
            }

            // A preferred route stored for this server wins over its catalog end point.
            var address = _session.Store.GetPreferredRoute(item.Entry.Id)
                ?? item.Entry.EndPoint; // 与「最近玩过的服务器」一样，启用优选线路就连优选线路
            // Persisting the address first means DoLaunchAsync finds it in
            // Settings.DefaultServerAddress, like any other launch.
            PrefillServer(address);
            // Local heat is recorded right away, and the remote launch event is sent without
            // waiting for it.
            HeatService.Current.RecordLaunch(item.Entry.Id);
            _ = _session.RemoteCatalog.ReportEventAsync("launch", item.Entry.Id);
            await DoLaunchAsync();
        }

        /// <summary>点热门服务器卡片：打开服务器详细信息窗口。</summary>
        private void OnHotServerCardClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: HotServerItem item }) return;
            if (item.Ad is not null)
            {
                _session.Ads.Report(item.Ad, "click_detail");
            }
            if (Window.GetWindow(this) is MainWindow window)
            {
                window.ShowServerDetail(item.Entry);
            }
        }

        private async Task ReportHotAdExposureAsync(HotServerItem item)
        {
            try
            {
                // Nothing awaits this task, so any exception is swallowed here instead of
                // surfacing unobserved.
                await Task.Delay(TimeSpan.FromSeconds(1));
                if (item.Ad is not null)
                {
                    _session.Ads.Report(item.Ad, "exposure");
                }
            }
            catch { }
        }

        // ===== 最近玩过的服务器（顶栏，点头像即可一键连接）=====
        private async Task LoadRecentServersAsync()
        {
            // Everything runs inside one try, so a failure anywhere is logged and the strip keeps
            // its current items. The catalog index groups ids without regard to case and keeps the
            // first entry, so duplicate ids can't make ToDictionary throw.
            try
            {
                // 按 ID 建名录索引
                var catalog = _session.Catalog.LoadEntries()
                    .Where(e => e.HasAddress)
                    .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                // Runs before the picks are built, so a restored selection is already in
                // _selectedRecentId when the items get IsSelected.
                RestoreRecentSelection(catalog);
                var picks = new List<ServerEntry>();
                // History is read newest first. Records whose server is gone from the catalog are
                // skipped, and repeats are ignored. Example: A at 10:00, B at 9:00 and A at 8:00
                // give A, B. The loop stops at MaxRecentServers.
                foreach (var record in _session.Store.History.OrderByDescending(h => h.Time))
                {
                    if (catalog.TryGetValue(record.ServerId ?? string.Empty, out var entry) &&
                        !picks.Any(e => string.Equals(e.Id, entry.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        picks.Add(entry);
                        if (picks.Count >= MaxRecentServers) break;
                    }
                }

                // 线路状态：一次接口拿回所有服务器的情况，失败就全当「未知」
                var levels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // One batch call covers all picks. If it fails, the dictionary stays empty and
                // every server shows unknown.
                if (picks.Count > 0)
                {
                    try
                    {
                        var statuses = await _session.RemoteCatalog.GetStatusesAsync(picks.Select(e => e.Id));
                        foreach (var status in statuses) levels[status.Id] = status.Level;
                    }
                    catch
                    {
                        // keep empty
                    }
                }

                var icons = new Dictionary<string, System.Windows.Media.ImageSource?>(StringComparer.OrdinalIgnoreCase);
                // Icons are fetched one after another. An empty or missing byte array, or any
                // error, gives a null icon for that server.
                foreach (var entry in picks)
                {
                    try
                    {
                        var bytes = await _session.Icons.GetAsync(entry.Id);
                        icons[entry.Id] = bytes is { Length: > 0 } ? DecodePng(bytes) : null;
                    }
                    catch
                    {
                        icons[entry.Id] = null;
                    }
                }

                // The items are built on the dispatcher because they are bound to
                // RecentServerList.
                await Dispatcher.InvokeAsync(() =>
                {
                    var items = picks.Select(entry =>
                    {
                        var level = levels.TryGetValue(entry.Id, out var l) ? l : "unknown";
                        var icon = icons.TryGetValue(entry.Id, out var img) ? img : null;
                        return new RecentServerItem(entry)
                        {
                            SignalLevel = level,
                            Icon = icon,
                            IsSelected = string.Equals(entry.Id, _selectedRecentId, StringComparison.OrdinalIgnoreCase),
                        };
                    }).ToList();

                    RecentServerList.ItemsSource = items;
                    RecentEmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    // Hidden, rather than Collapsed, keeps the button's layout space, so the strip
                    // doesn't shift when a selection appears.
                    RemoveRecentButton.Visibility = _selectedRecentId is null ? Visibility.Hidden : Visibility.Visible;
                });
            }
            catch (Exception ex)
            {
                App.LogLine("加载「最近玩过的服务器」失败：" + ex.Message);
            }
        }

        /// <summary>把服务器图标的 PNG 字节流解码为 WPF 可显示的图像。</summary>
        private static System.Windows.Media.ImageSource? DecodePng(byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
                // afterwards is fine. Freeze makes the image read-only and usable from any thread.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                // Bytes that aren't a decodable image yield null, which is shown as no icon.
                return null;
            }
        }

        // ===== 选中「最近玩过的服务器」直接连接（原主界面的玩服务器功能，已搬进首页顶栏）=====

        /// <summary>把选中的「最近玩过的服务器」解析成启动目标——只有当「默认服务器地址」恰好是它的某条入口/玩家
        /// IP 时才算数。</summary>
        private ServerEntry? ResolveRecentLaunchTarget()
        {
            var id = _selectedRecentId;
            // With nothing selected, the launch goes to whatever address is set, with no
            // recent-server checks.
            if (string.IsNullOrEmpty(id)) return null;

            var entry = _session.Catalog.LoadEntries().FirstOrDefault(e =>
                string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            var address = _session.Settings.DefaultServerAddress;
            if (entry is null || string.IsNullOrWhiteSpace(address)) return null;

            // If the user typed a different address after selecting a server, no line matches.
            // That launch is then treated as a plain direct connection, without the account and
            // version checks of a recent target.
            var (host, port) = GameLaunchService.SplitServerAddress(address.Trim());
            var matches = entry.AllAddresses.Any(line =>
                string.Equals(line.Host, host, StringComparison.OrdinalIgnoreCase) && line.Port == port);
            return matches ? entry : null;
        }

        /// <summary>启动器重开后，自动把「上次选中」的服务器重新选中并回填直连地址。</summary>
        private void RestoreRecentSelection(IReadOnlyDictionary<string, ServerEntry> entries)
        {
            // Only the first call does anything; later reloads return here.
            if (_recentSelectionRestored) return;
            _recentSelectionRestored = true;

            var id = _session.Settings.LastRecentServerId;
            if (string.IsNullOrWhiteSpace(id)) return;

            // A stored id that is no longer in the catalog is cleared from settings, so it isn't
            // tried on every restart.
            if (entries.TryGetValue(id, out var entry))
            {
                _selectedRecentId = entry.Id;
                // Restoring also rewrites DefaultServerAddress and may switch the account, just as
                // a click would.
                ApplyDirectConnect(entry, restored: true);
            }
            else
            {
                _session.Settings.LastRecentServerId = null;
                _session.Settings.Save();
            }
        }

        /// <summary>鼠标滚轮（横向没有滚轮，把纵向滚轮值换成横向滚动）：服务器多于可见数量时，没有滚动条可拖，滚轮就是切换左右服务器的唯一操作。</summary>
        private void OnRecentWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta == 0 || RecentScroll is null) return;
            // Rolling the wheel down gives a negative Delta, which moves the strip right. For
            // example, offset 200 with Delta -120 becomes 320.
            RecentScroll.ScrollToHorizontalOffset(RecentScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>点顶栏的服务器头像卡片：选中/取消「自动连接」目标。选中后点击启动游戏会把玩家带进该服务器；
        /// 当前账户与服务器所需账户类型不符时，自动切过去一个能进服的账户。</summary>
        private void OnRecentAvatarClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: RecentServerItem item }) return;

            // Clicking the selected card deselects it, and clicking another card replaces the
            // selection. The choice is saved at once so RestoreRecentSelection can bring it back
            // after a restart.
            var wasSelected = string.Equals(_selectedRecentId, item.Entry.Id, StringComparison.OrdinalIgnoreCase);
            _selectedRecentId = wasSelected ? null : item.Entry.Id;
            _session.Settings.LastRecentServerId = _selectedRecentId;
            _session.Settings.Save();

            // Deselecting leaves DefaultServerAddress unchanged. The next launch still goes to
            // that address, but ResolveRecentLaunchTarget returns null.
            if (wasSelected)
                SetStatus($"已取消选中 {item.Name}。");
            else
                ApplyDirectConnect(item.Entry);
            UpdateRecentSelection();
        }

        /// <summary>连接时（以及启动器重开后自动恢复上次选中时）把直连地址填好、按需切换账户类型。
        /// 启用了优选线路就用优选线路，否则用服务器的默认地址。</summary>
        private void ApplyDirectConnect(ServerEntry entry, bool restored = false)
        {
            var address = _session.Store.GetPreferredRoute(entry.Id) ?? entry.EndPoint;
            PrefillServer(address);

            var required = AccountMatcher.RequiredKind(entry);
            var current = _session.CurrentAccount;
            // No account requirement, or a current account of the required kind, needs no switch.
            if (required is null || (current?.Kind == required))
            {
                SetStatus(restored
                    ? $"已恢复上次选中的服务器：{entry.Name}（启动后将进入 {address}）。"
                    : $"已选中 {entry.Name}：启动后将进入 {address}。");
                return;
            }

            // The first saved account of the required kind is used. If there is none, the address
            // stays filled in and the user is told to log in.
            var target = _session.AccountList.FirstOrDefault(a => a.Kind == required);
            if (target is null)
            {
                SetStatus(
                    $"{(restored ? "已恢复上次选中的服务器：" : "已选中 ")}{entry.Name}（{address}）。" +
                    $"该服务器需要「{AccountMatcher.Describe(required.Value)}」，但你还没有这类账户——请点上方「切换账号」先登录一个。");
                return;
            }

            _session.CurrentAccount = target;
            RefreshIdentity();
            SetStatus($"{(restored ? "已恢复上次选中的服务器：" : "已选中 ")}{entry.Name}：账号已自动切到「{AccountMatcher.Describe(required.Value)}」{target.Name}，直连地址 {address}。确认后点「启动游戏」。");
        }

        private void UpdateRecentSelection()
        {
            // Updates the existing items in place instead of reloading, so statuses and icons
            // aren't fetched again.
            if (RecentServerList.ItemsSource is IEnumerable<RecentServerItem> items)
            {
                foreach (var item in items)
                    item.IsSelected = string.Equals(item.Entry.Id, _selectedRecentId, StringComparison.OrdinalIgnoreCase);
            }
            RemoveRecentButton.Visibility = _selectedRecentId is null ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>把选中的服务器从「最近玩过的服务器」侧栏移除（只清掉这台电脑上的游玩记录，收藏不受影响；
        /// 下次再玩到它时还会自动出现）。</summary>
        private void OnRemoveSelectedRecent(object sender, RoutedEventArgs e)
        {
            var id = _selectedRecentId;
            if (string.IsNullOrEmpty(id)) return;

            var name = _session.Catalog.LoadEntries()
                .FirstOrDefault(entry => string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase))?.Name
                ?? "所选服务器";
            // Nothing changes if the user cancels the confirmation.
            if (!MessageWindow.Confirm(Window.GetWindow(this), "移除所选服务器",
                    $"确定把「{name}」从「最近玩过的服务器」里移除吗？\n\n只会清掉本机的游玩历史，收藏状态不受影响；下次再玩到时还会重新出现。",
                    "移除", "取消"))
                return;

            // Only the local history is removed. Favourites are untouched, and the server shows up
            // again after it is next played.
            _session.Store.RemoveHistory(id);
            _selectedRecentId = null;
            _session.Settings.LastRecentServerId = null;
            _session.Settings.Save();
            SetStatus("已从「最近玩过的服务器」移除所选，收藏状态不受影响。");
            LoadRecentServersAsync();
        }

        /// <summary>「启动游戏」按钮：启动期间显示「启动中…」并禁用，避免连点。</summary>
        private async void OnLaunch(object sender, RoutedEventArgs e) => await DoLaunchAsync();

        private void SetLaunchingUi(bool busy)
        {
            // The main button and, during a one-click connect, the card's button are disabled and
            // relabelled together.
            LaunchButton.IsEnabled = !busy;
            LaunchButton.Content = busy ? "启动中…" : "启动游戏";
            if (_busyButton is not null)
            {
                _busyButton.IsEnabled = !busy;
                _busyButton.Content = busy ? "启动中…" : "启动";
            }
        }

        private async Task DoLaunchAsync()
        {
            // Returns at once during a running launch or Java download. Otherwise the flag is held
            // and the buttons are disabled for the whole check sequence, not just the game start.
            if (_busy) return;
            _busy = true;
            SetLaunchingUi(true);
            try
            {
                await LaunchCoreAsync();
            }
            finally
            {
                // finally runs on early returns and exceptions alike, so the buttons are always
                // restored and _busyButton is forgotten.
                SetLaunchingUi(false);
                _busyButton = null;
                _busy = false;
            }
        }

        private async Task LaunchCoreAsync()
        {
            // EnsureAccountAsync may open a login dialog. A false result ends the launch with its
            // status message already set.
            if (_session.CurrentAccount is null && !await EnsureAccountAsync()) return;

            // 已登出的账户要先重新登录才能启动。
            if (_session.CurrentAccount is { } signedOut &&
                AccountService.IsSignedOut(signedOut))
            {
                // A signed-out account must log in again, and cancelling that dialog stops the
                // launch.
                SetStatus($"账户「{signedOut.Name}」已登出，请重新登录后再启动。");
                if (!OpenLogin(signedOut.Kind)) return;
            }

            // 微软账户的 access_token 有效期有限，启动前若快过期就用刷新令牌续期，避免进入游戏后「身份验证失败」。
            if (_session.CurrentAccount is { Kind: AccountKind.微软 } microsoft &&
                microsoft.MicrosoftExpiresAt is { } expiresAt &&
                expiresAt <= DateTimeOffset.Now.AddMinutes(5) &&
                !string.IsNullOrWhiteSpace(microsoft.MicrosoftRefreshToken))
            {
                // Example: a token that expires at 10:03, checked at 10:00, falls within the
                // 5-minute window and is refreshed. A refresh needs a stored refresh token.
                // AddAccount stores the refreshed profile, and if the refresh throws, a new
                // Microsoft login is required.
                try
                {
                    SetStatus("正在续期微软正版登录…");
                    var refreshed = await _session.Accounts.RefreshMicrosoftAsync(microsoft);
                    _session.AddAccount(refreshed);
                }
                catch (Exception ex)
                {
                    SetStatus($"微软登录已过期，需要重新登录：{ex.Message}");
                    if (!OpenLogin(AccountKind.微软)) return;
                }
            }

            // A recent-server target exists only when the current address matches the selected
            // entry; see ResolveRecentLaunchTarget.
            var launchTarget = ResolveRecentLaunchTarget();
            if (launchTarget is not null
                && _session.CurrentAccount is { } current
                && AccountMatcher.RequiredKind(launchTarget) is { } requiredKind
                && current.Kind != requiredKind
                && !MessageWindow.Confirm(Window.GetWindow(this), "账号可能不匹配",
                    $"服务器「{launchTarget.Name}」需要「{AccountMatcher.Describe(requiredKind)}」账号，\n" +
                    $"而你当前用的是「{AccountMatcher.Describe(current.Kind)}」{current.Name}。\n\n" +
                    "用不匹配的账号启动，进服时可能会被服务器拒绝。\n可以先去登录对应类型的账号，也可以直接继续启动。",
                    "继续启动", "去登录"))
            {
                // Reached when the mismatch dialog's Confirm returns false (the 去登录 choice). If
                // that login is cancelled the launch stops; otherwise it continues with the new
                // account.
                if (!OpenLogin(requiredKind))
                {
                    SetStatus($"已取消启动：{launchTarget.Name} 需要「{AccountMatcher.Describe(requiredKind)}」账号。");
                    return;
                }
                SetStatus($"已登录 {_session.CurrentAccount?.DisplayText}，继续启动 {launchTarget.Name}…");
            }

            if (string.IsNullOrWhiteSpace(_session.CurrentVersionId))
            {
                SetStatus("还没有选择游戏版本，请到「设置」里选择。");
                return;
            }

            // 「最近玩过的服务器」里选中的服：以服务器兼容性为准切到对应版本；
            // 按地址填进来的直连服不介入——那通常是用户在试别的版本。
            if (launchTarget is not null)
            {
                // Only a recent-server target may switch versions. The version id is checked again
                // because the switch can change or clear it.
                if (Window.GetWindow(this) is MainWindow window &&
                    !await window.EnsureCompatibleVersionAsync(launchTarget, launchTarget.Name))
                {
                    SetStatus($"已取消启动：{launchTarget.Name} 需要的版本还没准备好。");
                    return;
                }
                if (string.IsNullOrWhiteSpace(_session.CurrentVersionId))
                {
                    SetStatus("还没有选择游戏版本，请到「设置」里选择。");
                    return;
                }
            }

            // 按当前选用版本匹配 Java（老版本只能用 Java 8，新版本要求不低于最低主版本），不符合就就地换掉。
            var required = JavaRuntimeService.RequiredFeatureVersion(_session.GameRoot, _session.CurrentVersionId);
            var allowsNewer = JavaRuntimeService.AllowsNewerJava(_session.CurrentVersionId);
            // wantedJava is the major version a download would fetch: 8 for old versions,
            // otherwise the required version.
            var wantedJava = allowsNewer ? required : 8;
            if (!JavaMatches(_session.CurrentJava, allowsNewer, required))
            {
                // The quick runtime list is tried first, then a deep disk scan on a worker thread,
                // then a download. Each stage sets CurrentJava only when PickBest finds a match.
                var matched = JavaRuntimeService.PickBest(_session.GetJavaRuntimes(true), _session.CurrentVersionId, required);
                if (matched is not null)
                {
                    _session.CurrentJava = matched;
                    SetStatus($"已为本版本自动选用 {matched.DisplayName}（{_session.CurrentVersionId} 需要 Java {required}）。");
                }
                else
                {
                    SetStatus(allowsNewer
                        ? $"快扫没找到 Java {required}，正在深度扫描各磁盘（最多 30 秒）…"
                        : "这个版本属于老版本（LWJGL2），只能用 Java 8；正在深度扫描各磁盘（最多 30 秒）…");
                    // 快速清单扫不到（自建目录/第三方客户端自带）时，后台下钻各盘符重扫一次。
                    var scanned = await Task.Run(() => _session.DeepScanJava(
                        message => Dispatcher.Invoke(() => SetStatus(message))));
                    // Scan messages come from the worker thread through a synchronous
                    // Dispatcher.Invoke. The scan result then goes through the same PickBest rule
                    // as the quick list.
                    var deep = JavaRuntimeService.PickBest(scanned, _session.CurrentVersionId, required);
                    if (deep is not null)
                    {
                        _session.CurrentJava = deep;
                        SetStatus($"深度扫描找到 {deep.DisplayName}，已为本版本选用（{deep.JavaPath}）。");
                    }
                    else if (!await EnsureJavaAsync(wantedJava)) // 最后兜底自动下载 Java（要联网）
                    {
                        return;
                    }
                }
            }

            // 32 位 JVM 分配不了太大的堆，最大内存超过 1 GB 时自动降到 1 GB，否则会以
            // "Could not reserve enough space for ... object heap" 启动失败。
            var memory = _session.Settings.MaxMemoryMb;
            // Example: 4096 MB with a 32-bit Java becomes 1024 MB, and the lower value is saved to
            // settings for later launches.
            if (!_session.CurrentJava.Is64Bit && memory > 1024)
            {
                memory = 1024;
                _session.Settings.MaxMemoryMb = memory;
                _session.Settings.Save();
                SetStatus($"检测到 32 位 Java，最大内存已自动限制为 {memory} MB（32 位 JVM 无法分配更大堆）。");
            }

            // 空闲内存不够时，把最大内存压到空闲内存减 1 GB（至少 1 GB）。
            var availableMb = (int)(NetCompat.AvailableMemoryBytes() / 1024 / 1024);
            // An availableMb of 0 is treated as unknown and skips this cap. Example: 3000 MB free
            // with 4096 requested gives 1976. With 1500 MB free the result is 1024, the floor,
            // which is still above the free amount.
            if (availableMb > 0 && memory > availableMb)
            {
                memory = Math.Max(1024, availableMb - 1024);
                _session.Settings.MaxMemoryMb = memory;
                _session.Settings.Save();
                SetStatus($"可用内存不足，最大内存已自动调整为 {memory} MB。");
            }

            // A blank default address means launching without a server. Otherwise the trimmed
            // address is checked and passed to the launch request.
            var serverAddress = string.IsNullOrWhiteSpace(_session.Settings.DefaultServerAddress)
                ? null
                : _session.Settings.DefaultServerAddress.Trim();

            // 指定了服务器但连不上时先提示：让玩家明确知道自己要去哪、是否值得启动游戏。
            if (serverAddress is not null)
            {
                SetStatus($"正在检查服务器 {serverAddress} …");
                // The user can still launch when the server is unreachable; only choosing 取消 stops
                // here.
                var reachable = await IsServerReachableAsync(serverAddress);
                if (!reachable &&
                    !MessageWindow.Confirm(Window.GetWindow(this), "服务器无法连接",
                        $"连不上服务器：{serverAddress}\n可能离线、维护中，或地址填错了。\n\n仍然启动游戏吗？（进入游戏后可以手动重试）",
                        "仍然启动", "取消"))
                {
                    SetStatus($"已取消启动：{serverAddress} 当前无法连接。");
                    return;
                }
            }

            // Here Progress names the page's progress control. Below, new Progress(Report) uses
            // the alias for System.Progress<InstallProgress>, which captures the UI context it is
            // created on and posts each report back to it.
            Progress.Value = 0;
            Report(new InstallProgress("正在启动游戏…"));

            // While the launch service prepares and starts the game, log lines go to
            // SetStatusFromGameLog and install progress goes to Report.
            var result = await _session.Launch.LaunchAsync(new GameLaunchRequest
            {
                GameRoot = _session.GameRoot,
                VersionId = _session.CurrentVersionId,
                JavaPath = _session.CurrentJava.JavaPath,
                Account = _session.CurrentAccount,
                MaxMemoryMb = memory,
                IsVersionIsolation = _session.Settings.VersionIsolation,
                ServerAddress = serverAddress,
            }, SetStatusFromGameLog, new Progress(Report));

            if (result.Success)
            {
                // History is written only on success, and only for addresses that match a catalog
                // entry.
                RecordLaunchHistory();
                Progress.Value = 100;
                SetHint($"游戏已启动（PID {result.ProcessId}）。");
                // 进入游戏可能要一会儿，这里把进程交给主窗口盯着：关掉游戏窗口后主页恢复待机状态
                if (result.Process is not null &&
                    Window.GetWindow(this) is MainWindow mainWindow)
                {
                    var versionId = _session.CurrentVersionId ?? string.Empty;
                    var versionDir = Path.Combine(_session.GameRoot, "versions", versionId);
                    // The version id and its folder under GameRoot/versions are handed over with
                    // the process, so the main window can track this run.
                    mainWindow.TrackGameProcess(result.Process, versionId, versionDir);
                }
            }
            else
            {
                Progress.Visibility = Visibility.Collapsed;
                SetStatus($"启动失败：{result.Message}");
            }
        }

        /// <summary>直连了某个已知服务器时，把这次游玩记进「最近玩过的服务器」历史里。
        /// 匹配条件是地址等于它名录里的某条入口或玩家 IP，那才叫「玩的就是这台服」。</summary>
        private void RecordLaunchHistory()
        {
            // Reads the saved address rather than the launch result, so it records what
            // DefaultServerAddress pointed at when the launch succeeded.
            var address = _session.Settings.DefaultServerAddress;
            if (string.IsNullOrWhiteSpace(address)) return;
            var trimmed = address.Trim();

            var (host, port) = GameLaunchService.SplitServerAddress(trimmed);
            // An entry is recorded when one of its lines has the same host (ignoring case) and the
            // same port as the address. An address that matches no entry leaves the history alone.
            var entry = _session.Catalog.LoadEntries().FirstOrDefault(e =>
                e.HasAddress && e.AllAddresses.Any(line =>
                    string.Equals(line.Host, host, StringComparison.OrdinalIgnoreCase) && line.Port == port));
            if (entry is null) return;

            // The trimmed address is stored with the record, and the strip is reloaded so the
            // server shows first.
            _session.Store.AddHistory(entry.Id, entry.Name, trimmed);
            LoadRecentServersAsync();
        }

        // ===== 启动前服务器可达性检查 =====

        private static readonly MinecraftSrvResolver SrvResolver = new();
        /// <summary>
        /// Static, so every page instance shares one resolver and one pinger.
        /// </summary>
        private static readonly ServerListPing ServerPing = new();

        private static async Task<bool> IsServerReachableAsync(string address)
        {
            try
            {
                var (host, port) = GameLaunchService.SplitServerAddress(address);
                // A blank host can't be checked and is treated as reachable, so no warning dialog
                // appears.
                if (string.IsNullOrWhiteSpace(host)) return true;
                // The SRV lookup may redirect to another host and port before the ping, and the
                // ping waits up to 5 seconds.
                var (connectHost, connectPort) = await SrvResolver.ResolveAsync(host, port);
                var result = await ServerPing.QueryAsync(connectHost, connectPort, TimeSpan.FromSeconds(5));
                return result.IsOnline;
            }
            catch
            {
                // Any resolution or ping error counts as unreachable. That leads to the confirm
                // dialog, not a hard stop.
                return false;
            }
        }

        private async Task<bool> EnsureJavaAsync(int required)
        {
            // Runs inside a launch, which holds _busy until it ends.
            Progress.Value = 0;
            Report(new InstallProgress($"本机没有满足要求的 Java，正在下载 Java {required}…"));
            try
            {
                // Install progress drives the same bar and hint as game preparation, through
                // Report.
                var java = await _session.Java.InstallAsync(required, new Progress(Report));
                _session.CurrentJava = java;
                _session.InvalidateJavaCache();
                SetStatus($"已安装 {java.DisplayName}（{java.JavaPath}）。");
                return true;
            }
            catch (Exception ex)
            {
                // On failure the bar is hidden and false is returned, so LaunchCoreAsync stops
                // before the memory settings are touched.
                Progress.Visibility = Visibility.Collapsed;
                SetStatus($"自动下载 Java {required} 失败：{ex.Message}。可在「设置 → 版本与运行时维护」点「下载适配 Java」重试，" +
                    $"或手动安装 Java {required} 后在设置页选择。");
                return false;
            }
        }

        /// <summary>快速扫描得到的 Java 是否就是「这个版本该用的」：
        /// 老版本（LWJGL2）只能用 Java 8；新版本要求 &gt;= 最低主版本。</summary>
        internal static bool JavaMatches(JavaRuntime? java, bool allowsNewer, int required)
        {
            // No Java never matches. Examples: an old version with Java 8 gives true and with Java
            // 17 gives false; a new version requiring 17 gives true with Java 21 and false with
            // Java 11.
            if (java is null) return false;
            return allowsNewer ? java.MajorVersion >= required : java.MajorVersion == 8;
        }
    }
}
