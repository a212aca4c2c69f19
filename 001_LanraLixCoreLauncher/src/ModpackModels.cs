/*
 * Declares the modpack format enum and the contract for turning CurseForge project and file ID
 * pairs into downloadable file details. The resolver takes the whole list at once and answers with
 * a read-only dictionary, so callers resolve a manifest in one batched, cancellable call rather
 * than per file.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher
{
    /// <summary>整合包格式。</summary>
    public enum ModpackFormat
    {
        /// <summary>
        /// Unknown is the first member, so it is the value an uninitialized ModpackFormat holds.
        /// </summary>
        Unknown,
        /// <summary>
        /// 仅游戏内容的离线整合包：zip 顶层直接就是游戏目录，不含 manifest.json 或 modrinth.index.json。
        /// </summary>
        OfflineArchive,
        CurseForge,
        Modrinth,
        MultiMc,
    }

    /// <summary>
    /// 把 CurseForge 清单里的 projectID/fileID 解析成可下载的文件信息。
    /// </summary>
    public interface ICurseForgeUrlResolver
    {
        /// <summary>按 projectID/fileID 批量解析。</summary>
        Task<IReadOnlyDictionary<string, ResolvedCurseFile>> ResolveAsync(
            IReadOnlyList<(string ProjectId, string FileId)> files,
            CancellationToken cancellationToken = default);
    }
}
