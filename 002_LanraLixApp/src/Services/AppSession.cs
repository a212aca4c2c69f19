/*
 * Keeps one process-wide session that builds every launcher service and holds the user's current
 * account, Java runtime and game version shared across pages. The constructor loads settings and
 * the local store first, points the catalog, icon, modpack and ad clients at the configured
 * endpoint, then restores the last selection while persistence is suppressed. After that, each
 * change to a selection property writes all selections back to settings and saves them. Account
 * lists always pass through Selectable, which hides offline accounts when the edition forbids
 * offline login. Java detection runs lazily and is cached until invalidated or replaced.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanraLix.Core.Launcher;
using LanraLix.Core.Models;

namespace LanraLix.App.Services
{
    /// <summary>应用内存会话（跨页面共享：登录态、启动器设置）。断电不丢的偏好见 AppSettings。</summary>
    public sealed class AppSession
    {
        /// <summary>
        /// The private constructor runs once, on first use of Current, so every caller shares these
        /// services and selections.
        /// </summary>
        public static AppSession Current { get; } = new AppSession();

        private AppSession()
        {
            // Settings must load before anything else because the endpoint, mirror flag, client id
            // and last selections below all read from it.
            Settings = AppSettings.Load();
            Store = LocalStore.Load();
            Accounts = new AccountService();
            Java = new JavaRuntimeService();
            Installation = new GameInstallationService();
            Modpacks = new ModpackInstaller(Installation,
                new ServerCurseForgeResolver(Settings.CatalogEndpoint, AppInfo.CatalogClientKey));
            Launch = new GameLaunchService();
            Catalog = new CatalogStore();
            RemoteCatalog = new RemoteCatalogService(Catalog, new CatalogApiClient(Settings.CatalogEndpoint))
            {
                ShouldRetainRemoved = id => Store.IsFavorite(id)
                                            || Store.History.Any(h => string.Equals(h.ServerId, id, System.StringComparison.OrdinalIgnoreCase)),
            };
            Icons = new IconCache(new CatalogApiClient(Settings.CatalogEndpoint));
            Tips = new TipsService();
            Ads = new Ads.AdService(Catalog.DeviceId, Settings.CatalogEndpoint);
            // Tips reload whenever the remote catalog reports new tips.
            RemoteCatalog.TipsUpdated += Tips.Reload;
            Installation.SetDownloadSource(Settings.UseMirror);
            // The stored client id replaces the default only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(Settings.MicrosoftClientId)) MicrosoftAuth.ClientId = Settings.MicrosoftClientId;

            AccountList = Selectable(Accounts.Load());
            // Without this flag, assigning CurrentAccount below would save settings while
            // CurrentJava is still null, overwriting LastJavaPath before EnsureJavaRestored could
            // use it.
            _suppressPersist = true;
            // Falls back from the saved account, to the first offline account (only when offline
            // login is allowed), to the first listed account, and to null for an empty list.
            var restored = RestoreAccount()
                ?? (AppEdition.AllowsOfflineLogin ? AccountList.FirstOrDefault(a => a.Kind == AccountKind.离线) : null)
                ?? AccountList.FirstOrDefault();
            CurrentAccount = restored;
            var lastVersion = Settings.LastVersionId;
            // A saved version is restored only if its folder still exists under versions in the
            // game root; otherwise no version is selected.
            CurrentVersionId = !string.IsNullOrEmpty(lastVersion)
                && Directory.Exists(Path.Combine(GameRoot, "versions", lastVersion))
                    ? lastVersion
                    : null;
            _suppressPersist = false;
        }

        public AppSettings Settings { get; }

        public LocalStore Store { get; }

        /// <summary>是否已尝试过恢复上次使用的 Java（只尝试一次）。</summary>
        private bool _javaRestoreAttempted;

        /// <summary>
        /// Restoring Java runs separately from the constructor because it triggers Java detection;
        /// the matching runtime becomes CurrentJava, which also saves settings.
        /// </summary>
        public void EnsureJavaRestored()
        {
            // Nothing happens if a runtime is already chosen, a restore was tried before, or no
            // path was saved.
            if (CurrentJava != null || _javaRestoreAttempted || string.IsNullOrWhiteSpace(Settings.LastJavaPath))
            {
                return;
            }
            // The flag is set before detection, so a path that no longer matches is not searched
            // again on later calls.
            _javaRestoreAttempted = true;
            var java = GetJavaRuntimes().FirstOrDefault(j =>
                string.Equals(j.JavaPath, Settings.LastJavaPath, System.StringComparison.OrdinalIgnoreCase));
            if (java != null)
            {
                CurrentJava = java;
            }
        }

        /// <summary>
        /// Returns null when the saved name is blank or the saved kind does not parse as an
        /// AccountKind; otherwise it needs the same kind and a case-insensitive name match.
        /// </summary>
        private AccountProfile? RestoreAccount()
        {
            if (string.IsNullOrWhiteSpace(Settings.LastAccountName) || !System.Enum.TryParse<AccountKind>(Settings.LastAccountKind, out var kind))
            {
                return null;
            }
            return AccountList.FirstOrDefault(a => a.Kind == kind && string.Equals(a.Name, Settings.LastAccountName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// All four selection fields are rewritten and the file is saved on every change, even when
        /// only one of them changed.
        /// </summary>
        private void PersistSelection()
        {
            if (_suppressPersist)
            {
                return;
            }
            Settings.LastAccountKind = CurrentAccount?.Kind.ToString();
            Settings.LastAccountName = CurrentAccount?.Name;
            Settings.LastVersionId = CurrentVersionId;
            Settings.LastJavaPath = CurrentJava?.JavaPath;
            Settings.Save();
        }
        private bool _suppressPersist;

        public AccountService Accounts { get; }

        public JavaRuntimeService Java { get; }

        /// <summary>运行时缓存的 Java 检测结果（null = 未检测过）。首次调用会跑检测并缓存。</summary>
        private System.Collections.Generic.IReadOnlyList<JavaRuntime>? _javaCache;

        /// <summary>
        /// Detection runs on the first call or when forceRefresh is true; later calls reuse the
        /// same list.
        /// </summary>
        public IReadOnlyList<JavaRuntime> GetJavaRuntimes(bool forceRefresh = false)
        {
            if (forceRefresh || _javaCache == null)
            {
                _javaCache = Java.Detect();
            }
            return _javaCache;
        }

        /// <summary>
        /// The next GetJavaRuntimes call will detect again.
        /// </summary>
        public void InvalidateJavaCache() => _javaCache = null;

        /// <summary>直接写入 Java 检测结果缓存。</summary>
        public void SetJavaCache(IReadOnlyList<JavaRuntime> runtimes) => _javaCache = runtimes;

        /// <summary>深度扫描 Java，结果与已有缓存合并。</summary>
        public IReadOnlyList<JavaRuntime> DeepScanJava(System.Action<string>? onProgress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Cached entries come before the deep-scan results, so for a duplicate path the cached
            // entry survives. For example, cached Java 17 at C:\A plus scanned c:\a and Java 21 at
            // D:\B gives [21 at D:\B, 17 at C:\A].
            var deeper = Java.Detect(deepSearch: true, onProgress: onProgress, cancellationToken: cancellationToken);
            // 合并：去重后按主版本号降序，保持稳定展示
            var merged = (_javaCache ?? [])
                .Concat(deeper)
                .GroupBy(j => j.JavaPath, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderByDescending(j => j.MajorVersion)
                .ThenBy(j => j.JavaPath, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Replacing the cache lets later GetJavaRuntimes calls return the merged list without
            // detecting again.
            SetJavaCache(merged);
            return merged;
        }

        public GameInstallationService Installation { get; }

        public ModpackInstaller Modpacks { get; }

        public GameLaunchService Launch { get; }

        public CatalogStore Catalog { get; }

        public RemoteCatalogService RemoteCatalog { get; }

        public IconCache Icons { get; }

        public TipsService Tips { get; }

        public Ads.AdService Ads { get; }

        /// <summary>首页热门列表与服务器详情共用的状态查询，二者共享缓存。</summary>
        private readonly Core.Networking.ServerStatusProvider _status = new();

        /// <summary>按设置查询服务器状态：关闭查询时不发 Ping、返回 null；结果按缓存时长复用。</summary>
        public async System.Threading.Tasks.Task<ServerStatus?> QueryStatusAsync(ServerEntry entry)
            => Settings.EnableQuery ? await _status.QueryAsync(entry, System.TimeSpan.FromSeconds(Settings.CacheSeconds)) : null;

        // === 会话状态（使用时写入）===

        /// <summary>全部账户列表。</summary>
        public System.Collections.Generic.List<LanraLix.Core.Launcher.AccountProfile> AccountList { get; private set; }

        /// <summary>
        /// Raised only when CurrentAccount actually changes, before the new selection is saved.
        /// </summary>
        public event System.EventHandler? AccountChanged;

        public AccountProfile? CurrentAccount
        {
            get => _currentAccount;
            set
            {
                // An equal value is ignored, so re-selecting the same account neither raises
                // AccountChanged nor saves settings.
                if (object.Equals(_currentAccount, value))
                {
                    return;
                }
                _currentAccount = value;
                AccountChanged?.Invoke(this, System.EventArgs.Empty);
                PersistSelection();
            }
        }
        private AccountProfile? _currentAccount;

        public JavaRuntime? CurrentJava
        {
            get => _currentJava;
            set
            {
                if (object.Equals(_currentJava, value))
                {
                    return;
                }
                _currentJava = value;
                PersistSelection();
            }
        }
        private JavaRuntime? _currentJava;

        public string? CurrentVersionId
        {
            get => _currentVersionId;
            set
            {
                // The comparison is ordinal, so ids that differ only in case count as a change and
                // are saved.
                if (string.Equals(_currentVersionId, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _currentVersionId = value;
                PersistSelection();
            }
        }
        private string? _currentVersionId;

        /// <summary>
        /// With no configured directory, every access runs drive detection again.
        /// </summary>
        public string GameRoot => Settings.ResolveGameDirectory();

        /// <summary>
        /// Launching needs all three selections; a blank version id counts as unset.
        /// </summary>
        public bool IsReadyToLaunch => CurrentAccount != null && CurrentJava != null && !string.IsNullOrWhiteSpace(CurrentVersionId);

        /// <summary>
        /// The list is stored and saved as given, without Selectable filtering and without touching
        /// CurrentAccount.
        /// </summary>
        public void SaveAccounts(IEnumerable<LanraLix.Core.Launcher.AccountProfile> accounts)
        {
            AccountList = accounts.ToList();
            Accounts.Save(AccountList);
        }

        /// <summary>登录入口：upsert 后保存并设为当前账户。</summary>
        public void AddAccount(AccountProfile profile)
        {
            // Assigning CurrentAccount afterwards raises AccountChanged and saves the selection.
            AccountList = Selectable(Accounts.Upsert(profile));
            CurrentAccount = profile;
        }

        /// <summary>从磁盘重读账户列表。</summary>
        public void RefreshAccounts()
        {
            AccountList = Selectable(Accounts.Load());
        }

        /// <summary>
        /// AllowsOfflineLogin is false in the Lite edition, so offline accounts are removed from
        /// every list built here.
        /// </summary>
        private static List<AccountProfile> Selectable(IEnumerable<AccountProfile> accounts)
            => accounts.Where(a => AppEdition.AllowsOfflineLogin || a.Kind != AccountKind.离线).ToList();

        public void SwitchAccount(AccountProfile profile) => CurrentAccount = profile;

        /// <summary>登出：同步内存列表与 CurrentAccount。</summary>
        public void SignOutAccount(AccountProfile profile)
        {
            // The current account is re-synced because it may be the one just signed out.
            AccountList = Selectable(Accounts.SignOut(profile));
            SyncCurrentAfterChange(profile);
        }

        public void RemoveAccount(AccountProfile profile)
        {
            AccountList = Selectable(Accounts.Remove(profile));
            SyncCurrentAfterChange(profile);
        }

        /// <summary>
        /// Acts only when the changed profile is the current one, matched by kind and a
        /// case-insensitive name. The current account then becomes the matching entry in the
        /// refreshed list, or null if the list no longer has one.
        /// </summary>
        private void SyncCurrentAfterChange(AccountProfile profile)
        {
            if (CurrentAccount == null
                || CurrentAccount.Kind != profile.Kind
                || !string.Equals(CurrentAccount.Name, profile.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Remove 同样可能因最后一个账户删除而落到 null。
            CurrentAccount = AccountList.FirstOrDefault(a =>
                a.Kind == profile.Kind && string.Equals(a.Name, profile.Name, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
