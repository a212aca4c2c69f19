/*
 * Checks a game version's installed files against the SHA-1 hashes recorded in its version JSON
 * files and asset index, and returns counts plus a list of problems. CheckAsync first calls
 * LoadVersionChainAsync, which follows the inheritsFrom links and merges the client jar hash, the
 * library entries and the asset index id. It then checks three groups in a fixed order: the client
 * jar, the libraries and the asset objects. Each file goes through VerifyAsync, and every outcome
 * updates the counters and can be sent to the optional progress sink. Problems are collected
 * through AddIssue, which caps the list while the counters keep counting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher
{
    /// <summary>完整性校验时输出到日志框的一条记录（带严重程度）。</summary>
    public sealed record IntegrityLogEntry(IntegrityLogKind Kind, string Text);

    /// <summary>文件完整性校验结果：全部统计 + 每个异常文件的明细。</summary>
    public sealed record IntegrityReport(
        int Checked,
        int Passed,
        int Missing,
        int HashMismatch,
        int Skipped,
        int OptionalSkipped,
        IReadOnlyList<IntegrityIssue> Issues)
    {
        /// <summary>是否完整（缺失与哈希不符均为 0）。</summary>
        public bool IsHealthy => Missing == 0 && HashMismatch == 0;

        /// <summary>可直接展示在界面上的摘要文案。</summary>
        public string Summary =>
            $"共校验 {Checked} 个文件：通过 {Passed}，缺失 {Missing}，哈希不符 {HashMismatch}" +
            (Skipped > 0 ? $"，跳过 {Skipped} 个不适用于当前系统的文件" : string.Empty) +
            (OptionalSkipped > 0 ? $"，可选包缺失 {OptionalSkipped} 个（不影响启动）" : string.Empty);
    }

    /// <summary>
    /// 游戏文件完整性校验服务。
    ///
    /// 流程：
    /// 1. 沿 inheritsFrom 继承链收集客户端 jar 哈希、库列表、资源索引 ID；
    /// 2. 按当前操作系统规则筛选库文件，逐个校验 SHA-1；
    /// 3. 读取资源索引 JSON，逐个校验资源文件。
    /// 校验过程中按「通过 / 缺失 / 哈希不符」分类，可通过进度回调实时输出。
    /// </summary>
    public sealed class IntegrityService
    {
        /// <summary>
        /// The three outcomes of checking one file; a failing file is either Missing or Mismatch,
        /// and the counters and reason strings are chosen from that.
        /// </summary>
        private enum VerifyResult
        {
            Passed,
            Missing,
            Mismatch
        }

        /// <summary>日志中最多记录的问题条数，避免极端情况下界面/内存压力过大。</summary>
        private const int MaxIssues = 500;

        /// <summary>校验文件完整性的主入口。</summary>
        public async Task<IntegrityReport> CheckAsync(
            string gameRoot,
            string versionId,
            IProgress<IntegrityLogEntry> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Checked counts only files that were actually verified, so libraries skipped for this
            // OS and optional packages that are not installed stay out of it; passed + missing +
            // mismatch always equals checkedCount.
            var issues = new List<IntegrityIssue>();
            var checkedCount = 0;
            var passed = 0;
            var missing = 0;
            var mismatch = 0;
            var skipped = 0;
            var optionalSkipped = 0;

            var chain = await LoadVersionChainAsync(gameRoot, versionId, cancellationToken).ConfigureAwait(false);
            if (chain == null)
            {
                // The version's own JSON is missing, so nothing can be checked; the report returns
                // Missing = 1 with Checked = 0, which makes IsHealthy false.
                return new IntegrityReport(0, 0, 1, 0, 0, 0, new[] { new IntegrityIssue("版本", versionId, "版本 JSON 不存在") });
            }

            // ① 客户端 jar：哈希取自（可能继承自上游的）版本 JSON，文件在它实际所在的版本文件夹。
            progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Header, "客户端 jar"));
            // The jar can belong to a parent version; for example, if A inherits from B and only B
            // has downloads.client.sha1, the path becomes versions/B/B.jar and the label marks it
            // as the parent's jar.
            var jarVersionId = chain.ClientJarVersionId;
            var jarPath = Path.Combine(gameRoot, "versions", jarVersionId, jarVersionId + ".jar");
            var jarLabel = string.Equals(jarVersionId, versionId, StringComparison.OrdinalIgnoreCase)
                ? versionId + ".jar"
                : jarVersionId + ".jar（父版本的客户端 jar）";
            checkedCount++;
            // When ClientSha1 is null or blank, VerifyAsync only checks that the jar exists.
            if (await VerifyAsync(jarPath, chain.ClientSha1, cancellationToken).ConfigureAwait(false) == VerifyResult.Passed)
            {
                passed++;
                progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Pass, jarLabel));
            }
            else
            {
                // ClassifyAsync runs VerifyAsync again to get the Missing/Mismatch state together
                // with the reason text for the issue entry.
                var (state, reason) = await ClassifyAsync(jarPath, chain.ClientSha1, cancellationToken).ConfigureAwait(false);
                if (state == VerifyResult.Missing)
                {
                    missing++;
                    progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Fail, jarLabel + " —— 文件缺失"));
                }
                else
                {
                    mismatch++;
                    progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Fail, jarLabel + " —— SHA-1 与版本 JSON 不一致"));
                }
                AddIssue(issues, "客户端", jarLabel, reason);
            }

            // ② 库文件：按当前操作系统规则筛选（避免把 osx 原生库误判为缺失），并跳过可选的厂商工具包。
            progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Header, "库文件"));
            var libraryCount = 0;
            foreach (var library in chain.Libraries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Libraries rejected by the OS rules are counted once per library entry in
                // skipped, not once per file, and none of their files are counted as checked.
                if (!MinecraftLibraryRules.IsAllowedForThisSystem(library))
                {
                    skipped++;
                    continue;
                }
                foreach (var file in MinecraftLibraryRules.ResolveFiles(library))
                {
                    // Only the relative path and the expected SHA-1 are used from each resolved
                    // tuple; the relative path uses '/' separators, which are converted to the
                    // local separator below.
                    var (relativePath, _, sha1, _) = file;
                    libraryCount++;
                    var path = Path.Combine(gameRoot, "libraries", relativePath.Replace('/', Path.DirectorySeparatorChar));
                    // 可选且未安装的包（如 twitch-platform）缺失时静默跳过：它不影响启动。
                    if (!File.Exists(path) && IsOptionalPackage(library))
                    {
                        optionalSkipped++;
                        progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Info, "可选包未安装，已跳过：" + relativePath));
                        continue;
                    }
                    checkedCount++;
                    var result = await VerifyAsync(path, sha1, cancellationToken).ConfigureAwait(false);
                    if (result == VerifyResult.Passed)
                    {
                        passed++;
                        progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Pass, relativePath));
                        continue;
                    }
                    var reason = result == VerifyResult.Missing ? "文件缺失" : "SHA-1 与版本 JSON 不一致";
                    if (result == VerifyResult.Missing) missing++; else mismatch++;
                    progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Fail, relativePath + " —— " + reason));
                    AddIssue(issues, "库文件", relativePath, reason);
                }
            }
            if (skipped > 0)
            {
                progress?.Report(new IntegrityLogEntry(
                    IntegrityLogKind.Info,
                    $"已跳过 {skipped} 个不适用于当前系统（{CurrentOsName}）的库文件"));
            }
            if (optionalSkipped > 0)
            {
                progress?.Report(new IntegrityLogEntry(
                    IntegrityLogKind.Info,
                    $"已跳过 {optionalSkipped} 个未安装的可选包（如 Twitch 直播集成，不影响启动）"));
            }

            // ③ 资源文件：按资源索引 JSON 中的哈希逐个校验。
            progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Header, "资源文件"));
            // When the merged chain has no asset index id, this section adds nothing beyond its
            // header, and no assets are counted.
            if (!string.IsNullOrWhiteSpace(chain.AssetIndexId))
            {
                var indexPath = Path.Combine(gameRoot, "assets", "indexes", chain.AssetIndexId + ".json");
                if (File.Exists(indexPath))
                {
                    var indexText = await NetCompat.ReadAllTextAsync(indexPath, cancellationToken).ConfigureAwait(false);
                    // A malformed index makes JsonDocument.Parse throw, and the exception
                    // propagates out of CheckAsync without a partial report.
                    using var indexDocument = JsonDocument.Parse(indexText);
                    if (indexDocument.RootElement.TryGetProperty("objects", out var objectsElement)
                        && objectsElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var property in objectsElement.EnumerateObject())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var relativePath = property.Name;
                            var hash = property.Value.TryGetProperty("hash", out var hashElement)
                                ? hashElement.GetString()
                                : null;
                            // Entries whose hash is absent or shorter than two characters cannot
                            // be placed in a subfolder, so they are skipped without being counted
                            // or reported.
                            if (string.IsNullOrWhiteSpace(hash) || hash.Length < 2)
                            {
                                continue;
                            }

                            // The hash is both the file's location and its expected SHA-1; for
                            // hash "ab12…" the file is assets/objects/ab/ab12….
                            var filePath = Path.Combine(gameRoot, "assets", "objects", hash.Substring(0, 2), hash);
                            checkedCount++;
                            var result = await VerifyAsync(filePath, hash, cancellationToken).ConfigureAwait(false);
                            if (result == VerifyResult.Passed)
                            {
                                passed++;
                                progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Pass, relativePath));
                                continue;
                            }
                            var reason = result == VerifyResult.Missing ? "文件缺失" : "SHA-1 不匹配";
                            if (result == VerifyResult.Missing) missing++; else mismatch++;
                            progress?.Report(new IntegrityLogEntry(IntegrityLogKind.Fail, relativePath + " —— " + reason));
                            AddIssue(issues, "资源", relativePath, reason);
                        }
                    }
                }
                else
                {
                    // A missing index file is reported as information only, so the report can
                    // still be healthy.
                    progress?.Report(new IntegrityLogEntry(
                        IntegrityLogKind.Info,
                        "本地缺少资源索引 " + chain.AssetIndexId + ".json，已跳过资源校验（重装该版本可补全）"));
                }
            }

            return new IntegrityReport(checkedCount, passed, missing, mismatch, skipped, optionalSkipped, issues);
        }

        /// <summary>
        /// Issues beyond MaxIssues are dropped, but the caller has already counted them, so the
        /// report's totals can exceed Issues.Count.
        /// </summary>
        private static void AddIssue(List<IntegrityIssue> issues, string category, string target, string reason)
        {
            if (issues.Count < MaxIssues)
            {
                issues.Add(new IntegrityIssue(category, target, reason));
            }
        }

        /// <summary>沿 inheritsFrom 继承链收集运行版本所需的全部信息。</summary>
        private static async Task<VersionChain> LoadVersionChainAsync(
            string gameRoot,
            string versionId,
            CancellationToken cancellationToken)
        {
            // Entries are collected from the child version first and then its parents, so whenever
            // a field is filled only once, the nearest version that defines it wins.
            var libraries = new List<JsonElement>();
            // Library names are deduplicated with an ordinal, case-sensitive comparison, and the
            // first (child-most) entry for a name is kept.
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            string clientSha1 = null;
            string assetIndexId = null;
            string clientJarVersionId = null;
            string currentId = versionId;
            var depth = 0;
            // The depth counter is incremented before the body runs, so the first pass sees depth
            // == 1 and at most 8 JSON files are read; this also ends a cyclic inheritsFrom chain.
            while (!string.IsNullOrWhiteSpace(currentId) && depth++ < 8)
            {
                var jsonPath = Path.Combine(gameRoot, "versions", currentId, currentId + ".json");
                if (!File.Exists(jsonPath))
                {
                    // 当前版本 JSON 缺失视为无法校验：返回 null 交由上层提示重装。
                    // 沿继承链向上时版本图本就不完整，则保留已收集的结果。
                    return depth == 1 ? null : new VersionChain(clientSha1, assetIndexId, libraries, clientJarVersionId ?? versionId);
                }

                var json = await NetCompat.ReadAllTextAsync(jsonPath, cancellationToken).ConfigureAwait(false);
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                // The client hash and its folder are taken together from the first JSON in the
                // chain that defines downloads.client.sha1, so the jar path and the hash always
                // refer to the same version.
                if (clientSha1 == null)
                {
                    var sha1 = TryGetClientSha1(root);
                    if (!string.IsNullOrEmpty(sha1))
                    {
                        clientSha1 = sha1;
                        clientJarVersionId ??= currentId;
                    }
                }
                // When this JSON has no assetIndex.id, the expression yields null, the field stays
                // null, and the parent gets a chance to supply it on the next pass.
                assetIndexId ??= root.TryGetProperty("assetIndex", out var assetElement)
                    && assetElement.TryGetProperty("id", out var idElement)
                        ? idElement.GetString()
                        : null;

                if (root.TryGetProperty("libraries", out var librariesElement)
                    && librariesElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var library in librariesElement.EnumerateArray())
                    {
                        var name = library.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
                        // Libraries without a name cannot be deduplicated, so they are always
                        // kept, even if a parent repeats them.
                        if (string.IsNullOrWhiteSpace(name) || seenNames.Add(name))
                        {
                            // Clone is required because each document is disposed at the end of
                            // its loop pass, and elements without a clone would be unusable after
                            // that.
                            libraries.Add(library.Clone());
                        }
                    }
                }

                // A missing inheritsFrom, or one whose value is JSON null, sets currentId to null,
                // which ends the loop.
                currentId = root.TryGetProperty("inheritsFrom", out var inheritElement)
                    ? inheritElement.GetString()
                    : null;
            }

            return new VersionChain(clientSha1, assetIndexId, libraries, clientJarVersionId ?? versionId);
        }

        /// <summary>读取版本 JSON 中 downloads.client.sha1，不存在时返回 null。</summary>
        private static string TryGetClientSha1(JsonElement root)
        {
            // Any missing level of downloads → client → sha1 returns null, and the jar is then
            // checked only for existence.
            if (!root.TryGetProperty("downloads", out var downloadsElement)
                || !downloadsElement.TryGetProperty("client", out var clientElement)
                || !clientElement.TryGetProperty("sha1", out var sha1Element))
            {
                return null;
            }
            return sha1Element.GetString();
        }

        /// <summary>
        /// 可安全忽略的可选库前缀：缺失的这些包不影响游戏启动。
        /// （例如 twitch-client/twitch-platform——Twitch 直播集成原生库。）
        /// </summary>
        private static readonly string[] OptionalPackagePrefixes =
        {
            "tv.twitch:"
        };

        /// <summary>
        /// 是否为可选包（按 Maven 坐标前缀匹配，如 tv.twitch:twitch-platform:6.5）。
        /// 仅当文件缺失时才会被忽略。
        /// </summary>
        private static bool IsOptionalPackage(JsonElement library)
        {
            // The pattern excludes both a null and an empty name, so an unnamed library is never
            // treated as optional.
            if (library.TryGetProperty("name", out var nameElement)
                && nameElement.GetString() is { Length: > 0 } package)
            {
                // Matching is a case-insensitive prefix test on the Maven coordinate, so
                // "tv.twitch:twitch-platform:6.5" matches "tv.twitch:".
                return Array.Exists(OptionalPackagePrefixes,
                    prefix => package.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }

        /// <summary>当前操作系统的规则名。</summary>
        private static readonly string CurrentOsName = NetCompat.IsWindows()
            ? "windows"
            : NetCompat.IsMacOS() ? "osx" : "linux";

        /// <summary>把 <see cref="VerifyResult"/> 转换为日志用的原因字符串（Passed 时返回空串）。</summary>
        private static async Task<(VerifyResult State, string Reason)> ClassifyAsync(
            string path,
            string expectedSha1,
            CancellationToken cancellationToken)
        {
            // Passed maps to an empty reason string; the caller calls this only after a first
            // check failed, and it chooses its counter from State.
            var result = await VerifyAsync(path, expectedSha1, cancellationToken).ConfigureAwait(false);
            return result switch
            {
                VerifyResult.Missing => (VerifyResult.Missing, "文件缺失"),
                VerifyResult.Mismatch => (VerifyResult.Mismatch, "SHA-1 与版本 JSON 不一致"),
                _ => (VerifyResult.Passed, string.Empty)
            };
        }

        /// <summary>校验单个文件：不存在返回 Missing；哈希值缺失时只要求文件存在（视为通过）。</summary>
        private static async Task<VerifyResult> VerifyAsync(
            string path,
            string expectedSha1,
            CancellationToken cancellationToken)
        {
            // Existence is checked first, so a missing file is always reported as Missing, even
            // when no hash is known.
            if (!File.Exists(path))
            {
                return VerifyResult.Missing;
            }
            // An unknown expected hash cannot be compared, so an existing file passes without
            // being read.
            if (string.IsNullOrWhiteSpace(expectedSha1))
            {
                return VerifyResult.Passed;
            }
            using var stream = File.OpenRead(path);
            var actual = await NetCompat.Sha1HexAsync(stream, cancellationToken).ConfigureAwait(false);
            // The comparison ignores case, so a hash written in uppercase hex in the JSON still
            // matches.
            return string.Equals(actual, expectedSha1, StringComparison.OrdinalIgnoreCase)
                ? VerifyResult.Passed
                : VerifyResult.Mismatch;
        }

        /// <summary>
        /// The merged result of the inheritance walk: the nearest client hash and the folder it
        /// came from, the nearest asset index id, and the deduplicated libraries ordered child
        /// first.
        /// </summary>
        private sealed record VersionChain(
            string ClientSha1,
            string AssetIndexId,
            IReadOnlyList<JsonElement> Libraries,
            string ClientJarVersionId);
    }
}
