/*
 * Keeps the launcher's account list in accounts.dat under StoreDirectory, encrypted with DPAPI for
 * the current Windows user, and builds offline, Yggdrasil and UnifiedPass profiles and refreshes
 * Microsoft ones. Upsert, Remove and SignOut each load the list strictly, change it in memory and
 * rewrite the whole file through Save. Accounts are matched by name, ignoring case, together with
 * their AccountKind. The login methods only return profiles and leave saving to Upsert, while
 * RefreshMicrosoftAsync saves its result itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 账户登录与本地存储。
/// </summary>
/// <param name="storeDirectory">accounts 存储根目录。</param>
public sealed class AccountService(string? storeDirectory = null)
{
    public string StoreDirectory { get; } = storeDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanraLix");

    private string StorePath => Path.Combine(StoreDirectory, "accounts.dat");

    /// <param name="strict">
    /// Set by the methods that save the list back: a store that exists but cannot be read now
    /// (locked or denied) then throws instead of loading as empty, so saving can't overwrite it.
    /// </param>
    public IReadOnlyList<AccountProfile> Load(bool strict = false)
    {
        try
        {
            if (!File.Exists(StorePath)) return Array.Empty<AccountProfile>();
            // A CryptographicException from Unprotect (another user's file, or corrupt bytes) is
            // neither an IO nor an access error, so even a strict load returns an empty list for
            // it.
            var encrypted = ProtectedData.Unprotect(File.ReadAllBytes(StorePath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<AccountProfile>>(encrypted, Options) ?? new List<AccountProfile>();
        }
        catch (Exception exception) when (!strict || exception is not (IOException or UnauthorizedAccessException))
        {
            // A decrypt or parse failure, or any failure outside a strict load, yields an empty
            // list, so the next Save overwrites a store that can never be read.
            return Array.Empty<AccountProfile>();
        }
    }

    public void Save(IEnumerable<AccountProfile> accounts)
    {
        Directory.CreateDirectory(StoreDirectory);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(accounts.ToList(), Options), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(StorePath, bytes);
    }

    /// <summary>
    /// Name and Uuid both use the trimmed name, so " Alex " and "Alex" give the same UUID; both
    /// tokens are random GUIDs.
    /// </summary>
    public AccountProfile LoginOffline(string username) => new()
    {
        Kind = AccountKind.离线,
        Name = username.Trim(),
        Uuid = OfflineUuid(username.Trim()),
        AccessToken = Guid.NewGuid().ToString("D"),
        ClientToken = Guid.NewGuid().ToString("D")
    };

    internal static string OfflineUuid(string name)
    {
        var bytes = NetCompat.Md5(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // This line sets the UUID version nibble to 3 (name-based, MD5) and the next sets the
        // variant bits to 10, so the same name always yields the same standard-form UUID.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x30);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        var hex = NetCompat.ToHexString(bytes, false).ToLowerInvariant();
        return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20);
    }

    public async Task<AccountProfile> LoginYggdrasilAsync(string serverUrl, string email, string password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return await YggdrasilAuth.LoginAsync(serverUrl, email, password, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AccountProfile> LoginUnifiedPassAsync(string serverId, string baseUrl, string username, string password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The argument order differs from this method's parameters: baseUrl comes before serverId.
        return await UnifiedPassAuth.LoginAsync(baseUrl, serverId, username, password, cancellationToken).ConfigureAwait(false);
    }

    public IReadOnlyList<AccountProfile> Upsert(AccountProfile profile)
    {
        // A strict load throws on a locked or denied store instead of returning an empty list that
        // Save would then write over it.
        var accounts = Load(strict: true).ToList();
        // Re-login under the same name and kind replaces the stored entry instead of duplicating
        // it; the same name under another kind stays a separate entry.
        accounts.RemoveAll(a => string.Equals(a.Name, profile.Name, StringComparison.OrdinalIgnoreCase) && a.Kind == profile.Kind);
        accounts.Insert(0, profile);
        Save(accounts);
        return accounts;
    }

    /// <summary>
    /// 退出登录：在本地清除该账户的会话令牌（联机/验证账户的访问令牌与刷新凭据），保留用户名以便下次
    /// 直接改输密码登录。离线账户没有服务器侧会话，直接移除。
    /// </summary>
    public IReadOnlyList<AccountProfile> SignOut(AccountProfile profile)
    {
        // An empty AccessToken is what IsSignedOut checks, and dropping the refresh token makes
        // RefreshMicrosoftAsync reject this profile until a new login.
        var cleared = profile.Kind == AccountKind.离线
            ? profile
            : profile with { AccessToken = string.Empty, ClientToken = string.Empty, MicrosoftRefreshToken = null, MicrosoftExpiresAt = null };
        return Upsert(cleared);
    }

    /// <summary>用保存的微软刷新凭据静默换取一个新的 Minecraft 访问令牌并更新本地记录。</summary>
    public async Task<AccountProfile> RefreshMicrosoftAsync(AccountProfile profile, CancellationToken cancellationToken = default)
    {
        if (profile.Kind != AccountKind.微软 || string.IsNullOrWhiteSpace(profile.MicrosoftRefreshToken))
            throw new MicrosoftAuthException("这个账户没有可用于续期的微软凭据，请重新登录。");

        // The stored refresh token is exchanged first and CompleteAsync then builds the full
        // profile; if either call throws, nothing is saved.
        var tokens = await MicrosoftAuth.RefreshAsync(profile.MicrosoftRefreshToken!, cancellationToken).ConfigureAwait(false);
        var refreshed = await MicrosoftAuth.CompleteAsync(tokens, cancellationToken).ConfigureAwait(false);
        Upsert(refreshed);
        return refreshed;
    }

    public IReadOnlyList<AccountProfile> Remove(AccountProfile profile)
    {
        var accounts = Load(strict: true).ToList();
        accounts.RemoveAll(a => string.Equals(a.Name, profile.Name, StringComparison.OrdinalIgnoreCase) && a.Kind == profile.Kind);
        Save(accounts);
        return accounts;
    }

    /// <summary>联机/验证账户没有访问令牌即表示已退出（启动时会要求重新登录）。</summary>
    public static bool IsSignedOut(AccountProfile profile) => profile.Kind != AccountKind.离线 && string.IsNullOrEmpty(profile.AccessToken);

    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = false };
}
