/*
 * Declares two enums: the kinds of line in an integrity-check log, and whether a version is
 * installed locally or can be downloaded.
 */
using System.Net.Http;
using System.Text.Json;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher
{
    public enum IntegrityLogKind
    {
        Header,
        Info,
        Pass,
        Fail,
    }

    /// <summary>
    /// 版本来源：本地已安装或远程可下载。
    /// </summary>
    public enum VersionSource
    {
        本地已安装,
        远程可下载,
    }
}
