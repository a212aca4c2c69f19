/*
 * Finds Java runtimes on a Windows machine by gathering candidate executables from registry
 * JavaHome values, JAVA_HOME and JDK_HOME, PATH entries, well-known install folders and a JSON
 * cache of earlier deep-scan hits. An optional deep scan also walks user profiles and drives in
 * parallel under a time budget. Detect merges every source into one case-insensitive set and reads
 * each candidate's version and bitness. Static helpers work out the Java feature version a
 * Minecraft profile needs and pick a matching runtime. ResolveAsync and InstallAsync query the
 * Adoptium API, then download, verify and unpack a JDK into RuntimeRoot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;
using LanraLix.Core.Models;
using Microsoft.Win32;

namespace LanraLix.Core.Launcher;

/// <summary>
/// Detects local Java runtimes and downloads suitable ones.
/// <para>
/// Deep scanning is opt-in, depth-limited and bounded by a time budget.
/// </para>
/// </summary>
public sealed class JavaRuntimeService
{
    /// <summary>
    /// ResolveAsync fills the {0} placeholder with the feature version. The query always asks for
    /// an x64 Windows JDK image, whatever the current process architecture is.
    /// </summary>
    private const string AdoptiumApiBase = "https://api.adoptium.net/v3/assets/latest/{0}/hotspot?architecture=x64&image_type=jdk&os=windows&vendor=eclipse";

    /// <summary>Hard ceiling on deep scanning. Pressing Cancel returns everything found so far.</summary>
    public TimeSpan DeepScanBudget { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With no argument, RuntimeRoot defaults to the roaming AppData folder plus
    /// "LanraLix\runtime". InstallAsync unpacks JDKs there, and both scan paths treat it specially.
    /// </summary>
    public JavaRuntimeService(string? runtimeRoot = null)
    {
        RuntimeRoot = runtimeRoot
                      ?? Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                          "LanraLix", "runtime");
        // The runtime root's trailing separators are trimmed first so that GetDirectoryName
        // returns its parent rather than the root itself. For example, "...\LanraLix\runtime\"
        // gives "...\LanraLix", and the cache becomes "...\LanraLix\java-scan.json". When
        // there is no parent, the cache sits inside the runtime root instead.
        var appDataRoot = Path.GetDirectoryName(RuntimeRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        JavaScanCachePath = Path.Combine(string.IsNullOrEmpty(appDataRoot) ? RuntimeRoot : appDataRoot, "java-scan.json");
    }

    public string RuntimeRoot { get; }

    /// <summary>Path to the on-disk cache of Java scan locations (deep search results).</summary>
    public string JavaScanCachePath { get; }

    /// <summary>
    /// Shape of the java-scan.json cache written by SaveScanCache. Only Paths is read back.
    /// UpdatedUtc is written as a round-trip ("O") UTC timestamp but is never consulted.
    /// </summary>
    private sealed class JavaScanCache
    {
        public string UpdatedUtc { get; set; } = string.Empty;
        public List<string> Paths { get; set; } = new();
    }

    /// <summary>
    /// Shared by every ScanTree task of one deep scan, so they run on pool threads at the same
    /// time. The directory counter is updated with Interlocked and results go into a ConcurrentBag
    /// for that reason.
    /// </summary>
    private sealed class DeepScanState
    {
        /// <summary>
        /// A progress line is emitted on the 400th, 800th, 1200th… directory across all tasks
        /// combined, not per tree.
        /// </summary>
        private const int ReportEvery = 400;
        private readonly Action<string>? _onProgress;
        private long _directories;

        public DeepScanState(Action<string>? onProgress)
        {
            _onProgress = onProgress;
        }

        public ConcurrentBag<string> Found { get; } = new();

        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit read while other threads increment; the value is
        /// then narrowed to int for display.
        /// </summary>
        public int DirectoryCount => (int)Interlocked.Read(ref _directories);

        public void OnDirectoryScanned(string directory)
        {
            // Increment returns a distinct value to each caller, so exactly one thread reports at
            // each multiple of ReportEvery. The callback therefore runs on worker threads, not the
            // caller's thread.
            var count = Interlocked.Increment(ref _directories);
            if (count % ReportEvery == 0)
            {
                _onProgress?.Invoke($"深度扫描中：已扫描 {count} 个目录，找到 {Found.Count} 个 Java…（当前：{directory}）");
            }
        }
    }

    /// <summary>Finds Java runtimes. <paramref name="deepSearch"/> also scans connected drives.</summary>
    public IReadOnlyList<JavaRuntime> Detect(bool deepSearch = false, Action<string>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Case-insensitive set, so the same executable reported by several sources (registry,
        // PATH, cache, deep scan) is read only once.
        var javaBinaries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        onProgress?.Invoke("正在扫描常见安装位置（注册表 / 环境变量 / 常见目录）…");
        foreach (var path in FastCandidates())
        {
            javaBinaries.Add(path);
        }

        // Cached deep-scan hits are merged even when deepSearch is false, so a quick detection
        // still sees runtimes found by an earlier deep scan.
        foreach (var path in CachedJavaExecutables())
        {
            javaBinaries.Add(path);
        }

        if (deepSearch)
        {
            // DeepCandidates is an iterator, so the parallel scan actually starts here when the
            // loop first pulls from it.
            foreach (var path in DeepCandidates(onProgress, cancellationToken))
            {
                javaBinaries.Add(path);
            }

            // The whole merged set is saved, fast candidates included, and only after a deep scan.
            // Plain fast detection never writes the cache.
            SaveScanCache(javaBinaries);
        }

        var runtimes = new List<JavaRuntime>();
        foreach (var path in javaBinaries)
        {
            // Unlike the deep scan, which stops quietly and keeps partial results, cancellation
            // during this reading phase throws OperationCanceledException to the caller.
            cancellationToken.ThrowIfCancellationRequested();
            if (!SafeFileExists(path))
            {
                continue;
            }

            JavaRuntime? runtime;
            try
            {
                // Reading a candidate may launch a process and wait up to three seconds, so this
                // loop dominates the run time when many candidates lack a release file.
                runtime = ReadJavaRuntime(path);
            }
            catch (Exception)
            {
                // A candidate that cannot be read for any reason is dropped; it does not fail
                // detection.
                continue;
            }

            if (runtime is not null)
            {
                runtimes.Add(runtime);
                onProgress?.Invoke($"找到 Java {runtime.MajorVersion}：{path}");
            }
        }

        // Keeps one runtime per path and sorts by major version, newest first, then by path. Found
        // majors 8, 21 and 17 come back as 21, 17, 8.
        return runtimes
            .GroupBy(r => r.JavaPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(r => r.MajorVersion)
            .ThenBy(r => r.JavaPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Common Java locations only — registry, environment variables and well-known folders.
    /// </summary>
    private IEnumerable<string> FastCandidates()
    {
        // Registry JavaHome values are walked three levels down, which reaches home\bin\javaw.exe
        // and layouts nested a little deeper.
        foreach (var javaHome in RegistryJavaHomes())
        {
            foreach (var path in ScanForJavaExecutables(javaHome, maxDepth: 3))
            {
                yield return path;
            }
        }

        // JAVA_HOME and JDK_HOME get depth 2, enough for value\bin and one extra folder level.
        foreach (var envVar in new[] { "JAVA_HOME", "JDK_HOME" })
        {
            var value = Environment.GetEnvironmentVariable(envVar);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            foreach (var path in ScanForJavaExecutables(value, maxDepth: 2))
            {
                yield return path;
            }
        }

        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // PATH entries are checked only directly, without descending, since a PATH entry normally
        // names the bin folder itself.
        foreach (var entry in NetCompat.Split(pathEnv, ';', StringSplitOptions.RemoveEmptyEntries))
        {
            var directory = entry.Trim();
            if (directory.Length == 0)
            {
                continue;
            }

            var executable = JavaExecutableIn(directory);
            if (executable is not null)
            {
                yield return executable;
            }
        }

        // Distinct stops a root from being walked twice when two special folders resolve to the
        // same location.
        foreach (var root in SupplementarySearchRoots().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var path in ScanForJavaExecutables(root, maxDepth: 4))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Cached paths whose file no longer exists are skipped, so stale entries never reach version
    /// probing.
    /// </summary>
    private IEnumerable<string> CachedJavaExecutables()
    {
        foreach (var path in ReadScanCachePaths())
        {
            if (!string.IsNullOrWhiteSpace(path) && SafeFileExists(path))
            {
                yield return path;
            }
        }
    }

    private void SaveScanCache(IEnumerable<string> candidates)
    {
        try
        {
            // The old cache and the new candidates are merged. Entries accumulate across deep
            // scans and drop out only once their file is gone.
            var paths = ReadScanCachePaths()
                .Concat(candidates)
                .Where(path => !string.IsNullOrWhiteSpace(path) && SafeFileExists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The folder is created first because a missing directory would make WriteAllText
            // throw, silently skipping the save.
            var directory = Path.GetDirectoryName(JavaScanCachePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var payload = new JavaScanCache
            {
                UpdatedUtc = DateTimeOffset.UtcNow.ToString("O"),
                Paths = paths
            };
            File.WriteAllText(JavaScanCachePath, JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception)
        {
            // Cache is an optimization; detection still succeeds without writing it.
        }
    }

    private List<string> ReadScanCachePaths()
    {
        try
        {
            if (!SafeFileExists(JavaScanCachePath))
            {
                return new List<string>();
            }

            var json = File.ReadAllText(JavaScanCachePath);
            var payload = JsonSerializer.Deserialize<JavaScanCache>(json);
            // A missing, null or empty Paths list becomes a fresh empty list. Malformed JSON lands
            // in the catch and gives the same result.
            return payload?.Paths is { Count: > 0 } ? payload.Paths : new List<string>();
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Any exception from the existence check is treated as "not there", so odd or inaccessible
    /// paths never abort detection.
    /// </summary>
    private static bool SafeFileExists(string path)
    {
        try
        {
            return File.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Scans user profiles and every connected fixed/removable drive in parallel, with a time budget.
    /// Returns partial results if <paramref name="cancellationToken"/> fires.
    /// </summary>
    private IEnumerable<string> DeepCandidates(Action<string>? onProgress, CancellationToken cancellationToken)
    {
        // One deadline is fixed before any task starts and shared by all of them, so the budget
        // covers the whole scan, not each root.
        var state = new DeepScanState(onProgress);
        var deadline = DateTimeOffset.UtcNow + DeepScanBudget;

        // Names are compared with the final path component only, case-insensitively and at any
        // depth. For example, "D:\Games\Temp" is not entered.
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "$RECYCLE.BIN", "System Volume Information", "Windows", "ProgramData", "node_modules",
            ".git", ".gradle", ".m2", "obj", "$WinREAgent", "Recovery", "Temp", "Caches"
        };

        var roots = new List<(string Path, int Depth)>();
        // User profiles get depth 8 and drive roots depth 9. A profile also lies under its drive,
        // so the same executable can be found twice; Detect's set collapses such duplicates.
        foreach (var root in UserProfileRoots())
        {
            roots.Add((root, 8));
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Only fixed and removable drives that report ready are scanned, so network, optical
            // and empty removable drives are left out.
            if (drive.DriveType is DriveType.Removable or DriveType.Fixed && drive.IsReady)
            {
                roots.Add((drive.RootDirectory.FullName, 9));
            }
        }

        if (roots.Count == 0)
        {
            // With no roots there is nothing to wait for, and no progress message is sent.
            yield break;
        }

        onProgress?.Invoke($"开始深度扫描：{roots.Count} 个根目录并行，最多 {DeepScanBudget.TotalSeconds:0} 秒（可取消）…");
        var started = DateTimeOffset.UtcNow;
        var tasks = new List<Task>();
        foreach (var (scanRoot, depth) in roots)
        {
            // Each root runs on its own pool task. ScanTree catches its own exceptions, so a
            // failing tree does not fault the wait.
            tasks.Add(Task.Run(() => ScanTree(scanRoot, depth, deadline, cancellationToken, skipped, state)));
        }

        try
        {
            // Tasks check the deadline only between directories, so the wait allows five extra
            // seconds for a directory call in progress. Tasks still running when it returns are
            // not stopped.
            Task.WaitAll(tasks.ToArray(), DeepScanBudget + TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
            // Background tasks may be cancelled by external callers; partial scan results are still useful.
        }

        var elapsed = DateTimeOffset.UtcNow - started;
        if (cancellationToken.IsCancellationRequested)
        {
            onProgress?.Invoke($"深度扫描已取消：用时 {elapsed.TotalSeconds:0.0} 秒，已扫描 {state.DirectoryCount} 个目录，找到 {state.Found.Count} 个 Java。");
        }
        else
        {
            // The time-budget note appears only if the deadline passed and at least one task had
            // not finished. A scan that ends right at the deadline with every task done gets no
            // note.
            var timedOut = DateTimeOffset.UtcNow >= deadline && tasks.Any(t => !t.IsCompleted);
            var timeoutNote = timedOut ? "（到达时间预算，其余的没扫完）" : string.Empty;
            onProgress?.Invoke($"深度扫描结束：用时 {elapsed.TotalSeconds:0.0} 秒，扫描 {state.DirectoryCount} 个目录，找到 {state.Found.Count} 个 Java{timeoutNote}。");
        }

        // Enumerating a ConcurrentBag takes a snapshot, so tasks that overran the wait can keep
        // adding without breaking this loop; their later hits are simply not returned.
        foreach (var path in state.Found)
        {
            yield return path;
        }
    }

    /// <summary>The current user profile, then every other user profile on the machine.</summary>
    private static IEnumerable<string> UserProfileRoots()
    {
        // The current profile comes first so it is scanned even when the Users folder cannot be
        // listed.
        var current = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
        {
            yield return current;
        }

        // The Users folder is taken from the root of the Windows directory's drive, with C:\ as
        // the fallback when no root can be derived.
        var usersDir = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\", "Users");
        if (!Directory.Exists(usersDir))
        {
            yield break;
        }

        IEnumerable<string> profiles;
        try
        {
            profiles = Directory.EnumerateDirectories(usersDir);
        }
        catch (Exception)
        {
            yield break;
        }

        foreach (var profile in profiles)
        {
            // The current profile is skipped by a case-insensitive string compare, so it is not
            // walked twice when the listed path matches its spelling.
            if (!string.Equals(profile, current, StringComparison.OrdinalIgnoreCase))
            {
                yield return profile;
            }
        }
    }

    /// <summary>
    /// Breadth-first walk of one tree, up to a depth and time budget.
    /// Every directory reached is checked for a Java binary directly inside it.
    /// </summary>
    private void ScanTree(
        string root,
        int maxDepth,
        DateTimeOffset deadline,
        CancellationToken cancellationToken,
        HashSet<string> skipped,
        DeepScanState state)
    {
        try
        {
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((root, 0));
            while (queue.Count > 0)
            {
                // Checked once per dequeued directory, so a stop takes effect only after the
                // current directory's listing finishes.
                if (cancellationToken.IsCancellationRequested || DateTimeOffset.UtcNow >= deadline)
                {
                    return;
                }

                var (dir, depth) = queue.Dequeue();
                // Counted before the Java check, so every directory dequeued shows up in progress,
                // including the root.
                state.OnDirectoryScanned(dir);

                var javaExe = JavaExecutableIn(dir);
                if (javaExe is not null)
                {
                    state.Found.Add(javaExe);
                }

                // The root has depth 0. With maxDepth 9, directories nine levels down are still
                // checked but their children are not queued.
                if (depth >= maxDepth)
                {
                    continue;
                }

                foreach (var sub in EnumerateDirectoriesSafe(dir))
                {
                    var name = Path.GetFileName(sub);
                    // Paths under RuntimeRoot are excluded here because SupplementarySearchRoots
                    // already covers that folder in the fast pass.
                    if (!string.IsNullOrEmpty(name) && !skipped.Contains(name) &&
                        !sub.StartsWith(RuntimeRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        queue.Enqueue((sub, depth + 1));
                    }
                }
            }
        }
        catch (Exception)
        {
            // A tree we cannot read is just skipped.
        }
    }

    /// <summary>
    /// javaw.exe is listed first, so a folder that holds both binaries reports javaw.exe.
    /// </summary>
    private static IEnumerable<string> JavaExecutableNames()
    {
        yield return "javaw.exe";
        yield return "java.exe";
    }

    /// <summary>A <c>javaw.exe</c> or <c>java.exe</c> directly inside <paramref name="directory"/>, if any.</summary>
    private static string? JavaExecutableIn(string directory)
    {
        foreach (var exe in JavaExecutableNames())
        {
            var candidate = Path.Combine(directory, exe);
            try
            {
                // Each name is checked on its own, so a failure on javaw.exe still lets java.exe
                // be tried.
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (Exception)
            {
                // Unreadable directory entries do not abort the whole scan.
            }
        }

        return null;
    }

    /// <summary>
    /// Items are copied into a list as they arrive. If enumeration fails partway, the
    /// subdirectories read so far are still returned.
    /// </summary>
    private static List<string> EnumerateDirectoriesSafe(string directory)
    {
        var list = new List<string>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(directory))
            {
                list.Add(dir);
            }
        }
        catch (Exception)
        {
            // Access denied or removed during the scan.
        }

        return list;
    }

    private static IEnumerable<string> RegistryJavaHomes()
    {
        // Both registry views, three key names and two hives make twelve lookups, each yielding at
        // most one JavaHome.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (var hiveName in new[]
                     {
                         @"SOFTWARE\JavaSoft\Java Runtime Environment",
                         @"SOFTWARE\JavaSoft\JDK",
                         @"SOFTWARE\JavaSoft\Java Development Kit"
                     })
            {
                foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    var javaHome = TryReadRegistryJavaHome(hive, view, hiveName);
                    if (javaHome.Length > 0)
                    {
                        yield return javaHome;
                    }
                }
            }
        }
    }

    private static string TryReadRegistryJavaHome(RegistryHive hive, RegistryView view, string subKey)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var javaKey = root.OpenSubKey(subKey);
            if (javaKey is null)
            {
                return string.Empty;
            }

            // Returns the first version subkey that has a non-blank JavaHome, so only one home per
            // key is reported even when several versions are registered.
            foreach (var versionName in javaKey.GetSubKeyNames())
            {
                using var version = javaKey.OpenSubKey(versionName);
                if (version?.GetValue("JavaHome") is string javaHome && !string.IsNullOrWhiteSpace(javaHome))
                {
                    return javaHome;
                }
            }
        }
        catch (Exception)
        {
            // Registry access can fail on locked-down machines; environment variables remain as fallback.
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads version metadata from <c>release</c> or by running <c>java -version</c>.
    /// Version and 32/64-bit detection are separate: a path that contains "x86" or "Program Files (x86)"
    /// is <i>not</i> evidence that the executable is 32-bit.
    /// </summary>
    private static JavaRuntime? ReadJavaRuntime(string javaExe)
    {
        // For "...\jdk\bin\javaw.exe", bin is "...\jdk\bin" and home is "...\jdk", where the
        // release file is expected.
        var bin = Path.GetDirectoryName(javaExe) ?? string.Empty;
        var home = Path.GetDirectoryName(bin) ?? bin;
        var version = string.Empty;
        var arch = string.Empty;

        var releaseFile = Path.Combine(home, "release");
        if (File.Exists(releaseFile))
        {
            foreach (var line in File.ReadAllLines(releaseFile))
            {
                if (line.StartsWith("JAVA_VERSION=", StringComparison.Ordinal))
                {
                    // A line such as JAVA_VERSION="17.0.8" gives 17.0.8 once the prefix,
                    // whitespace and quotes are stripped. OS_ARCH="amd64" gives amd64 the same
                    // way.
                    version = line["JAVA_VERSION=".Length..].Trim().Trim('"');
                }
                else if (line.StartsWith("OS_ARCH=", StringComparison.Ordinal))
                {
                    arch = line["OS_ARCH=".Length..].Trim().Trim('"');
                }
            }
        }

        // The process probe runs only when release gave no version. If release had a version but
        // no OS_ARCH, arch stays empty and the runtime counts as 64-bit.
        if (version.Length == 0 && !TryProbeVersion(javaExe, out version, out arch))
        {
            return null;
        }

        // A runtime counts as 64-bit unless its arch string contains "x86" without "64", or is the
        // probe's data model "32". "x86_64" and "amd64" give true, "x86" gives false, and an empty
        // arch (no OS_ARCH line and no probe value) also gives true.
        return new JavaRuntime(javaExe, bin, ParseMajorVersion(version), version,
            Is64Bit: arch != "32" && (!NetCompat.Contains(arch, "x86", StringComparison.OrdinalIgnoreCase) || NetCompat.Contains(arch, "64", StringComparison.Ordinal)));
    }

    private static bool TryProbeVersion(string javaExe, out string version, out string arch)
    {
        version = string.Empty;
        arch = string.Empty;
        // Probes java.exe in the same folder when it exists, and otherwise the given binary
        // itself.
        var probeExe = Path.Combine(Path.GetDirectoryName(javaExe) ?? string.Empty, "java.exe");
        if (!File.Exists(probeExe))
        {
            probeExe = javaExe;
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = probeExe,
                // -version is typically on stderr; stdout alone often has only "(build ...)".
                Arguments = "-XshowSettings:properties -version",
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null)
            {
                return false;
            }

            // Both streams are drained to their end before the exit wait, so the combined text
            // holds whatever the JVM wrote to either stream.
            var output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
            // A JVM that has not exited within 3000 ms is killed, and the candidate counts as
            // unreadable.
            if (!process.WaitForExit(3000))
            {
                try { process.Kill(); } catch (Exception) { /* already exited */ }
                return false;
            }

            foreach (var line in output.Split('\n'))
            {
                var trimmed = line.Trim();
                // -XshowSettings:properties prints lines like "java.version = 17.0.8" and
                // "sun.arch.data.model = 64". A later matching line overwrites an earlier one.
                if (trimmed.StartsWith("java.version =", StringComparison.Ordinal))
                {
                    version = trimmed["java.version =".Length..].Trim();
                }
                else if (trimmed.StartsWith("sun.arch.data.model =", StringComparison.Ordinal))
                {
                    arch = trimmed["sun.arch.data.model =".Length..].Trim();
                }
            }

            // Success needs only a version. An empty arch is later treated as 64-bit.
            return version.Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Examples: "17.0.8" gives 17, "1.8.0_352" splits into 1, 8, 0, 352 and gives 8, and "" or
    /// "abc" fails the first parse and gives 0.
    /// </summary>
    private static int ParseMajorVersion(string version)
    {
        var parts = version.Split('.', '_', '-');
        if (parts.Length == 0 || !int.TryParse(parts[0], out var first))
        {
            return 0;
        }

        // Legacy "1.8.0_352" style versions.
        if (first == 1 && parts.Length > 1 && int.TryParse(parts[1], out var second))
        {
            return second;
        }

        return first;
    }

    /// <summary>Well-known install locations outside the registry/environment.</summary>
    private IEnumerable<string> SupplementarySearchRoots()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // RuntimeRoot is listed so JDKs unpacked by InstallAsync are found without a deep scan.
        yield return RuntimeRoot;
        yield return Path.Combine(appData, ".minecraft", "runtime");
        yield return Path.Combine(localAppData, ".minecraft", "runtime");
        yield return Path.Combine(localAppData, "Programs", "Eclipse Adoptium");
        yield return Path.Combine(programFiles, "Eclipse Adoptium");
        yield return Path.Combine(programFilesX86, "Eclipse Adoptium");
        yield return Path.Combine(programFiles, "Java");
        yield return Path.Combine(programFilesX86, "Java");
        yield return Path.Combine(programFiles, "Microsoft");
        yield return Path.Combine(programFiles, "Amazon Corretto");
        yield return Path.Combine(programFiles, "Zulu");
        yield return Path.Combine(programFiles, "BellSoft");
        yield return Path.Combine(programFiles, "AdoptOpenJDK");
        yield return Path.Combine(programFiles, "Semeru");
        yield return Path.Combine(userProfile, ".jdks");
    }

    /// <summary>Walks a directory tree looking for <c>javaw.exe</c> or <c>java.exe</c>.</summary>
    internal static IReadOnlyList<string> ScanForJavaExecutables(
        string root,
        int maxDepth,
        CancellationToken cancellationToken = default)
    {
        // Unlike ScanTree, this walk has no skip list, no deadline and no RuntimeRoot exclusion.
        // Only maxDepth and the token bound it.
        var found = new List<string>();
        // A blank or missing root returns an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(root) || !SafeDirectoryExists(root))
        {
            return found;
        }

        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));

        while (queue.Count > 0)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            var (dir, depth) = queue.Dequeue();
            // Every dequeued directory is checked, the root included, so a root that is itself a
            // bin folder is found at depth 0.
            var exe = JavaExecutableIn(dir);
            if (exe is not null)
            {
                found.Add(exe);
            }

            if (depth >= maxDepth)
            {
                continue;
            }

            foreach (var sub in EnumerateDirectoriesSafe(dir))
            {
                queue.Enqueue((sub, depth + 1));
            }
        }

        return found;
    }

    private static bool SafeDirectoryExists(string path)
    {
        try
        {
            return Directory.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether this Minecraft version may launch on a newer Java feature version than it was built for.
    /// </summary>
    public static bool AllowsNewerJava(string? gameVersionId)
    {
        // A game version that cannot be parsed is treated as allowing newer Java rather than being
        // locked to Java 8.
        if (!VersionCompatibility.TryParseVersionKey(gameVersionId, out var key))
        {
            return true;
        }

        // Only versions whose parsed key is below 1.13 are held to exactly Java 8 by PickBest.
        return key >= 1.13;
    }

    /// <summary>
    /// Returns null on an empty list or when nothing qualifies. For a version of 1.13 or later with
    /// requiredMajor 17, available 8, 17 and 21 give 17; available 8 and 21 give 21; only 8 gives
    /// null. Ties prefer 64-bit, then the lower path.
    /// </summary>
    public static JavaRuntime? PickBest(IReadOnlyList<JavaRuntime> runtimes, string? gameVersionId, int requiredMajor)
    {
        if (runtimes.Count == 0)
        {
            return null;
        }

        // Versions below 1.13 accept only major 8, 64-bit first. If no Java 8 is present the
        // result is null, even when newer runtimes exist.
        if (!AllowsNewerJava(gameVersionId))
        {
            return runtimes
                .Where(j => j.MajorVersion == 8)
                .OrderByDescending(j => j.Is64Bit)
                .ThenBy(j => j.JavaPath, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        // Prefer an exact match, then any version at or above the requirement (newer Java runs older JARs).
        return runtimes
            .Where(j => j.MajorVersion >= requiredMajor)
            .OrderBy(j => j.MajorVersion == requiredMajor ? 0 : 1)
            .ThenBy(j => j.MajorVersion)
            .ThenByDescending(j => j.Is64Bit)
            .ThenBy(j => j.JavaPath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>Fallback Java feature version from the Minecraft release number (used when the JSON is unreadable).</summary>
    public static int RecommendFeatureVersion(string minecraftVersion)
    {
        // Examples: "1.20.4" gives 17, "1.20.5" gives 21, "1.16.5" gives 8, and "1.21" gives 21. A
        // string with no numeric first part yields major 0 and falls to 21.
        var (major, minor, patch) = ParseVersion(minecraftVersion);
        if (major <= 0)
        {
            return 21;
        }

        // Any major number above 1 also maps to 21.
        if (major > 1)
        {
            return 21;
        }

        return minor switch
        {
            <= 16 => 8,
            17 => 17,
            18 or 19 => 17,
            20 => patch >= 5 ? 21 : 17,
            _ => 21
        };
    }

    /// <summary>
    /// Required Java feature version, from the version json's <c>javaVersion.majorVersion</c>
    /// (walking <c>inheritsFrom</c> when Forge/Fabric omits it), falling back to the Minecraft
    /// version table in <see cref="RecommendFeatureVersion"/> when nothing declares it.
    /// </summary>
    public static int RequiredFeatureVersion(string? gameRoot, string? versionId)
    {
        // A declared majorVersion anywhere in the inheritsFrom chain wins. Otherwise the versionId
        // itself is run through the release-number table.
        var declared = ReadDeclaredJavaMajorVersion(gameRoot, versionId);
        return declared ?? RecommendFeatureVersion(versionId ?? string.Empty);
    }

    /// <summary>
    /// Reads <c>javaVersion.majorVersion</c> from a profile, walking its <c>inheritsFrom</c> chain so
    /// the Forge/Fabric/NeoForge wrapper inherits the vanilla requirement when it does not declare one.
    /// Returns <c>null</c> when nothing in the chain declares it.
    /// </summary>
    public static int? ReadDeclaredJavaMajorVersion(string? gameRoot, string? versionId)
    {
        if (string.IsNullOrWhiteSpace(gameRoot) || string.IsNullOrWhiteSpace(versionId))
        {
            return null;
        }

        var current = versionId.Trim();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Bounded depth.
        for (var depth = 0; depth < 5 && !string.IsNullOrWhiteSpace(current); depth++)
        {
            // seen is case-insensitive, so a chain that loops back to an earlier id, in any
            // casing, stops instead of repeating.
            if (!seen.Add(current))
            {
                break; // inheritsFrom cycle
            }

            var json = Path.Combine(gameRoot, "versions", current, current + ".json");
            // A missing file at any step ends the walk with null, even if an earlier profile named
            // it as its parent.
            if (!File.Exists(json))
            {
                return null;
            }

            string text;
            try
            {
                text = File.ReadAllText(json);
            }
            catch (Exception)
            {
                return null;
            }

            var declared = ParseDeclaredJavaMajorVersion(text);
            if (declared.HasValue)
            {
                return declared;
            }

            // A null or blank inheritsFrom ends the loop on its next condition check, giving null.
            current = ReadInheritsFrom(text);
        }

        return null;
    }

    /// <summary>
    /// Pulls <c>javaVersion.majorVersion</c> out of raw versions-json text.
    /// </summary>
    public static int? ParseDeclaredJavaMajorVersion(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Malformed JSON throws JsonException and is reported as "not declared".
            using var doc = JsonDocument.Parse(json);
            return ReadJavaMajorVersion(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static int? ReadJavaMajorVersion(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("javaVersion", out var javaVersion) ||
            javaVersion.ValueKind != JsonValueKind.Object ||
            !javaVersion.TryGetProperty("majorVersion", out var majorVersion))
        {
            return null;
        }

        switch (majorVersion.ValueKind)
        {
            case JsonValueKind.Number:
                // Both 17 and "17" are accepted. Zero, negative values and numbers that do not fit
                // an int give null.
                return majorVersion.TryGetInt32(out var n) && n > 0 ? n : null;
            case JsonValueKind.String:
                return int.TryParse(majorVersion.GetString(), out var s) && s > 0 ? s : null;
            default:
                return null;
        }
    }

    /// <summary><c>inheritsFrom</c> of a profile, or null for standalone profiles.</summary>
    private static string? ReadInheritsFrom(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("inheritsFrom", out var inherits) &&
                inherits.ValueKind == JsonValueKind.String)
            {
                return inherits.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// One static client is shared by every instance for both the API query and the archive
    /// download, with a 30-minute timeout.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    /// <summary>Resolves the latest downloadable JDK for a feature version via the Adoptium API.</summary>
    public async Task<JavaDownloadInfo> ResolveAsync(int featureVersion, CancellationToken cancellationToken = default)
    {
        var url = string.Format(AdoptiumApiBase, featureVersion);
        var json = await NetCompat.GetStringAsync(Http, url, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A response that is not an array, or is an empty one, means no build exists for that
        // feature version.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
        {
            throw new InvalidOperationException($"未找到 Java {featureVersion} 的下载信息。");
        }

        // Only the first array element is used; its "binary.package" object supplies the file
        // details.
        var entry = root[0];
        var releaseName = entry.TryGetProperty("release_name", out var nameNode)
            ? nameNode.GetString() ?? string.Empty
            : string.Empty;
        // binary, package and link are required and throw if absent, while name, checksum and size
        // fall back to empty, null and 0.
        var package = entry.GetProperty("binary").GetProperty("package");
        return new JavaDownloadInfo(
            featureVersion,
            releaseName,
            package.TryGetProperty("name", out var fileNameNode) ? fileNameNode.GetString() ?? string.Empty : string.Empty,
            package.GetProperty("link").GetString() ?? string.Empty,
            package.TryGetProperty("checksum", out var checksumNode) ? checksumNode.GetString() : null,
            package.TryGetProperty("size", out var sizeNode) ? sizeNode.GetInt64() : 0);
    }

    /// <summary>Downloads and unpacks a JDK into the shared runtime root.</summary>
    public async Task<JavaRuntime> InstallAsync(
        int featureVersion,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new InstallProgress($"查询 Java {featureVersion} 下载地址"));
        var download = await ResolveAsync(featureVersion, cancellationToken).ConfigureAwait(false);

        Directory.CreateDirectory(RuntimeRoot);
        // Each feature version has one fixed folder, such as "jdk-17", so reinstalling the same
        // version replaces the earlier copy.
        var targetDirectory = Path.Combine(RuntimeRoot, $"jdk-{featureVersion}");
        var zipPath = Path.Combine(RuntimeRoot, download.FileName);

        progress?.Report(new InstallProgress($"下载 {download.FileName}（{download.SizeMb} MB）"));
        await DownloadAsync(download, zipPath, progress, cancellationToken).ConfigureAwait(false);

        progress?.Report(new InstallProgress("正在解压 Java", 95));
        // The old folder is removed before unpacking so files from a previous build cannot mix
        // with the new one.
        if (Directory.Exists(targetDirectory))
        {
            Directory.Delete(targetDirectory, recursive: true);
        }

        Directory.CreateDirectory(targetDirectory);
        NetCompat.ExtractToDirectory(zipPath, targetDirectory, overwrite: true);

        // The search covers all subdirectories, since the archive's own layout decides how deep
        // bin lies under the target folder.
        var javaExe = Directory.EnumerateFiles(targetDirectory, "javaw.exe", SearchOption.AllDirectories)
                          .FirstOrDefault()
                      ?? throw new InvalidOperationException("解压后未找到 javaw.exe，下载的压缩包可能不完整。");

        try
        {
            // The archive is deleted only after javaw.exe is found; an earlier throw leaves it in
            // RuntimeRoot.
            File.Delete(zipPath);
        }
        catch (IOException)
        {
            // A leftover archive does not block the install.
        }

        // The new runtime is read with the same logic as detection. Its path lies under
        // RuntimeRoot, which later fast scans cover.
        var runtime = ReadJavaRuntime(javaExe)
                      ?? throw new InvalidOperationException("无法读取下载的 Java 版本信息。");
        progress?.Report(new InstallProgress("Java 安装完成", 100));
        return runtime;
    }

    private static async Task DownloadAsync(
        JavaDownloadInfo download,
        string targetPath,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(download.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The response's Content-Length is preferred, with the API size as backup. When both are
        // missing or 0, no percentage progress is reported.
        var total = response.Content.Headers.ContentLength ?? download.SizeBytes;

        using var source = await NetCompat.ReadAsStreamAsync(response.Content, cancellationToken).ConfigureAwait(false);
        using var target = File.Create(targetPath);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await NetCompat.ReadAsyncTask(source, buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await NetCompat.WriteAsync(target, buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            if (total > 0)
            {
                // Download maps to 0–90 percent, leaving 95 for extraction and 100 for completion.
                // For example, 45 MB received of 180 MB gives 45×90/180 = 22 after integer
                // division.
                var percent = (int)NetCompat.Clamp(received * 90 / total, 0, 90);
                progress?.Report(new InstallProgress(
                    $"下载 Java {Math.Round(received / 1024d / 1024d, 1)} / {Math.Round(total / 1024d / 1024d, 1)} MB",
                    percent));
            }
        }

        // The file is closed before it is read back for the hash check.
        target.Close();

        // Verification runs only when the API supplied a checksum.
        if (!string.IsNullOrWhiteSpace(download.Sha256))
        {
            // The whole archive is read back into memory and hashed. The uppercase hex result is
            // compared case-insensitively, so a lowercase checksum from the API still matches.
            var actual = NetCompat.ToHexString(NetCompat.Sha256(await NetCompat.ReadAllBytesAsync(targetPath, cancellationToken).ConfigureAwait(false)), lowercase: false);
            if (!string.Equals(actual, download.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Java 安装包校验失败（SHA-256 不匹配），已中止安装。");
            }
        }
    }

    /// <summary>
    /// Segments that are not plain integers are dropped before positions are assigned. "1.20.5-rc1"
    /// gives (1, 20, 5), and "1.20-pre1" gives (1, 20, 0).
    /// </summary>
    private static (int Major, int Minor, int Patch) ParseVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return (0, 0, 0);
        }

        var parts = version.Trim()
            .Split('.', '-', '+')
            .Select(part => int.TryParse(part, out var value) ? value : (int?)null)
            .Where(value => value is not null)
            .Select(value => value!.Value)
            .ToList();
        return (
            parts.Count > 0 ? parts[0] : 0,
            parts.Count > 1 ? parts[1] : 0,
            parts.Count > 2 ? parts[2] : 0);
    }
}
