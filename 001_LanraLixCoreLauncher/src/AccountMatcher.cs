/*
 * Maps a server entry's free-text login mode to the account kind it needs, and maps account kinds
 * to display labels; the two methods are independent and share no state.
 */
using LanraLix.Core.Models;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 目录服务器的登录方式（正版、离线、外置登录）需要哪一类账户。
/// </summary>
public static class AccountMatcher
{
    /// <summary>没写登录方式或写了别的说法时返回 null：任何账户都行。</summary>
    public static AccountKind? RequiredKind(ServerEntry entry) => entry.LoginMode?.Trim() switch
    {
        "正版" => AccountKind.微软,
        "离线" => AccountKind.离线,
        "外置登录" or "外置" => AccountKind.外置,
        "统一通行证" => AccountKind.统一通行证,
        _ => null,
    };

    /// <summary>
    /// Enum values not listed here fall back to the enum member's own name.
    /// </summary>
    public static string Describe(AccountKind kind) => kind switch
    {
        AccountKind.离线 => "离线",
        AccountKind.微软 => "微软正版",
        AccountKind.外置 => "外置登录",
        AccountKind.统一通行证 => "统一通行证",
        _ => kind.ToString(),
    };
}
