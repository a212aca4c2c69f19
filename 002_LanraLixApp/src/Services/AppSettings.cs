/*
 * Stores launcher preferences and last selections as indented JSON in a fixed file under the
 * roaming application data folder. Load returns defaults when the file is missing, unreadable or
 * malformed, and Save creates the folder and overwrites the whole file. It also resolves the game
 * directory: an explicit setting wins, then a detected existing .minecraft, then the default
 * roaming location even if that folder does not exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LanraLix.App.Services
{
    /// <summary>轻量级本地配置（JSON，不引数据库）。</summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// The same options serve reading and writing, so property names round-trip exactly as
        /// serialized.
        /// </summary>
        static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        /// <summary>游戏数据目录（.minecraft）。空 = 自动探测。</summary>
        public string? GameDirectory { get; set; }

        public string? MicrosoftClientId { get; set; }

        public string? DefaultServerAddress { get; set; }

        public bool TrayOnClose { get; set; }

        // === 启动器「断电不丢失」：账户 / 版本 / Java / 皮肤 ===
        /// <summary>皮肤背景主题：dark / mint / sky。</summary>
        public string SkinBackground { get; set; } = "dark";

        /// <summary>外观主题：light / dark / system。</summary>
        public string ThemeMode { get; set; } = "light";

        /// <summary>
        /// PersistSelection in the session writes the four selection fields; the kind is stored as
        /// the enum member's name and parsed back on restore.
        /// </summary>
        public string? LastAccountKind { get; set; }
        public string? LastAccountName { get; set; }
        public string? LastVersionId { get; set; }
        public string? LastRecentServerId { get; set; }

        /// <summary>公共服务器列表最近一次排序方式（SortMode 枚举值）。</summary>
        public int LastServerSort { get; set; } = 0;
        public string? LastJavaPath { get; set; }

        // === 启动器设置项 ===
        public bool EnableQuery { get; set; } = true;

        /// <summary>状态缓存秒数。</summary>
        public int CacheSeconds { get; set; } = 60;
        /// <summary>
        /// The session passes this flag to the installation service as the download source at
        /// startup.
        /// </summary>
        public bool UseMirror { get; set; } = true;
        public int MaxMemoryMb { get; set; } = 4096;
        public bool VersionIsolation { get; set; } = true;
        public bool TrayAfterLaunch { get; set; } = true;
        public int MaxConcurrentDownloads { get; set; } = 2;

        /// <summary>公共目录服务端地址（目录、图标、整合包解析、广告共用）。</summary>
        public string CatalogEndpoint { get; set; } = AppInfo.CatalogEndpoint;

        /// <summary>解析游戏目录：显式配置 > 探测 > .minecraft 默认位置（即便尚未创建）。</summary>
        public string ResolveGameDirectory()
        {
            // A non-blank configured directory is returned without checking that it exists.
            if (!string.IsNullOrWhiteSpace(GameDirectory))
            {
                return GameDirectory;
            }
            // Detection scans the drives each time it is called, since the result is not cached.
            var detected = DetectGameDirectory();
            return detected ?? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                ".minecraft");
        }

        /// <summary>探测现有用户目录中的 .minecraft（漫游 → 所有盘常见游戏目录）。</summary>
        public static string? DetectGameDirectory()
        {
            // Candidate order matters: the roaming .minecraft comes first, then each drive's
            // common game folders, then the drive root.
            var candidates = new System.Collections.Generic.List<string>();
            candidates.Add(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), ".minecraft"));

            // 枚举所有盘（含移动硬盘）的常见游戏目录
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                // Network, optical and not-ready drives are skipped, so unmounted drives or empty
                // card readers are never touched.
                if (drive.DriveType is not (System.IO.DriveType.Fixed or System.IO.DriveType.Removable) || !drive.IsReady)
                {
                    continue;
                }
                var root = drive.RootDirectory.FullName;
                foreach (var sub in new[] { "Minecraft", "我的世界", "Games", "游戏", "PCL", "MC" })
                {
                    candidates.Add(Path.Combine(root, sub, ".minecraft"));
                }
                candidates.Add(Path.Combine(root, ".minecraft"));
            }

            // Only existing folders remain, in candidate order. The first one with a non-empty
            // versions folder wins; otherwise the first existing one wins, or null if none exist.
            // For example, an empty roaming .minecraft loses to D:\Games\.minecraft when that
            // folder holds versions.
            var unique = candidates.Where(System.IO.Directory.Exists).ToList();
            // 优先选有版本的
            return unique.FirstOrDefault(dir =>
                System.IO.Directory.Exists(Path.Combine(dir, "versions"))
                && System.IO.Directory.EnumerateDirectories(Path.Combine(dir, "versions")).Any())
                ?? unique.FirstOrDefault();
        }

        /// <summary>
        /// Any exception, including malformed JSON, is swallowed and defaults are returned; a file
        /// containing JSON null also gives defaults.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
                }
            }
            catch (Exception)
            {
            }
            return new AppSettings();
        }

        /// <summary>
        /// I/O errors are not caught here and reach the caller.
        /// </summary>
        public void Save()
        {
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }

        /// <summary>
        /// This property shadows System.IO.Directory inside the class, so directory calls in this
        /// class are written fully qualified.
        /// </summary>
        public static string Directory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanraLix");

        public static string FilePath => Path.Combine(Directory, "settings.json");
    }
}
