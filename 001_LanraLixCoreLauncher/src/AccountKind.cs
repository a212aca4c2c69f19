/*
 * Lists the four account kinds, with fixed integer values zero through three.
 */
namespace LanraLix.Core.Launcher
{
    /// <summary>账户类型。</summary>
    public enum AccountKind
    {
        离线 = 0,
        微软 = 1,
        外置 = 2,
        统一通行证 = 3,
    }
}
