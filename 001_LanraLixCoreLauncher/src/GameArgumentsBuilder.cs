/*
 * Builds the full command line for starting a game version: JVM memory and options, a Java agent
 * for some account kinds, the classpath, the main class, window options and game arguments, all
 * drawn from a MinecraftVersionChain loaded in the constructor. BuildAsync joins four segments in
 * a fixed order, memory first, then JVM options ending in the main class, then window and game
 * options, so that everything after the main class goes to the game. Templates come from the
 * chain's JSON entries, with fallbacks when none are present. Placeholder values are filled in by
 * ordinal text replacement. ResolveNativesDirectory and ExtractNatives can be called on their own
 * to unpack native jars before launch.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher
{
    public sealed class GameArgumentsBuilder : IDisposable
    {
        private const string AuthlibLatestUrl = "https://authlib-injector.yushi.moe/artifact/latest.json";

        private const string Nide8AuthUrl = "https://login.mc-user.com:233/index/jar";

        /// <summary>
        /// Applies to each agent download on its own, through a linked token, on top of the shared
        /// client's five-minute timeout; whichever ends first cancels the request.
        /// </summary>
        private static readonly TimeSpan AgentDownloadTimeout = TimeSpan.FromSeconds(20.0);

        /// <summary>
        /// A single static client shared by every instance, so it is never disposed with the
        /// builder.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5.0)
        };

        /// <summary>
        /// Matches an option name followed by an unfilled placeholder, such as "--clientId
        /// ${clientid}", so that the option and its value are removed together.
        /// </summary>
        private static readonly Regex OptionWithPlaceholder = new Regex("--[A-Za-z][A-Za-z0-9-]*\\s+\\$\\{[^}]+\\}", RegexOptions.Compiled);

        /// <summary>
        /// Used after OptionWithPlaceholder to drop any lone placeholder that had no option name in
        /// front of it.
        /// </summary>
        private static readonly Regex LeftoverPlaceholder = new Regex("\\$\\{[^}]+\\}", RegexOptions.Compiled);

        private static readonly Regex RepeatedSpace = new Regex("[ ]{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Used only when no chain entry contributes a JVM argument array; it still supplies the
        /// library path, the brand and version properties and the classpath.
        /// </summary>
        private static readonly string[] DefaultJvmTemplate = new[]
        {
            "-Djava.library.path=${natives_directory}",
            "-Dminecraft.launcher.brand=${launcher_name}",
            "-Dminecraft.launcher.version=${launcher_version}",
            "-cp",
            "${classpath}"
        };

        private static readonly string[] DefaultGcArguments = new[]
        {
            "-XX:+UseG1GC",
            "-XX:-UseAdaptiveSizePolicy"
        };

        private static readonly string[] DefaultAdvancedArguments = new[]
        {
            "-XX:-OmitStackTraceInFastThrow",
            "-Dfml.ignoreInvalidMinecraftCertificates=true",
            "-Dfml.ignorePatchDiscrepancies=true",
            "-Dlog4j2.formatMsgNoLookups=true",
            "-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump"
        };

        private static readonly string[] OptimizationGcArguments = new[]
        {
            "-XX:+UnlockExperimentalVMOptions",
            "-XX:G1NewSizePercent=20",
            "-XX:G1ReservePercent=20",
            "-XX:MaxGCPauseMillis=50",
            "-XX:G1HeapRegionSize=16m"
        };

        private static readonly string[] OptimizationAdvancedArguments = new[]
        {
            "-XX:-DontCompileHugeMethods",
            "-Djava.rmi.server.useCodebaseOnly=true"
        };

        private readonly string _root;

        private readonly string _versionId;

        private readonly MinecraftVersionChain _chain;

        public string ClientJarPath { get; }

        /// <summary>
        /// Reads Entries in order and returns the first non-blank main class; if every entry lacks
        /// one it returns an empty string, which then ends up as an empty token in the JVM segment.
        /// </summary>
        public string MainClass => _chain.Entries
            .Select(e => e.MainClass)
            .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)) ?? string.Empty;

        public static string DefaultLauncherVersion => (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 1, 0)).ToString(3);

        public GameArgumentsBuilder(string gameRoot, string versionId)
        {
            // Made absolute once here, so every path built later is absolute even when gameRoot is
            // relative.
            _root = Path.GetFullPath(gameRoot);
            _versionId = versionId;
            _chain = MinecraftVersionChain.Load(_root, versionId, 5);
            // Must run after _chain is loaded, because the jar lookup walks the chain's entries.
            ClientJarPath = ResolveClientJarPath();
        }

        /// <summary>
        /// The result keeps the parts in this order: memory, JVM options and main class, window,
        /// game arguments. Warnings collects the messages for agents that could not be prepared;
        /// the launch goes ahead anyway.
        /// </summary>
        public async Task<GameLaunchArguments> BuildAsync(AccountProfile account, int minMemoryMb, int maxMemoryMb, int windowWidth, int windowHeight, bool fullScreen, bool isVersionIsolation = true, string launcherBrand = "LanraLix", string launcherVersion = null, string versionTypePrefix = "LanraLix", CancellationToken cancellationToken = default)
        {
            string nativesDirectory = ResolveNativesDirectory();
            var warnings = new List<string>();
            var parts = new List<string>();
            // For example, 1024 and 4096 give "-Xms1024M -Xmx4096M". No check is made that the
            // minimum does not exceed the maximum.
            parts.Add(string.Format("-Xms{0}M -Xmx{1}M", minMemoryMb, maxMemoryMb));
            // An explicit launcherVersion wins; a null one falls back to the entry assembly
            // version.
            parts.Add(await BuildJvmSegmentAsync(account, nativesDirectory, launcherBrand, launcherVersion ?? DefaultLauncherVersion, warnings, cancellationToken).ConfigureAwait(false));
            parts.Add(BuildWindowSegment(windowWidth, windowHeight, fullScreen));
            parts.Add(BuildGameSegment(account, isVersionIsolation, versionTypePrefix));
            return new GameLaunchArguments(parts, nativesDirectory, ClientJarPath, MainClass)
            {
                Warnings = warnings
            };
        }

        /// <summary>
        /// Builds the JVM options in this order: agent, client jar property, OS override, fixed GC
        /// and tuning flags, the filled JVM template, and last the main class. The main class has
        /// to stay last, because the game segment is appended straight after it.
        /// </summary>
        private async Task<string> BuildJvmSegmentAsync(AccountProfile account, string nativesDirectory, string launcherBrand, string launcherVersion, List<string> warnings, CancellationToken cancellationToken)
        {
            var args = new List<string>();
            string agentDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanraLix", "agent");
            // Only these two account kinds get a Java agent. A failed download adds a warning
            // instead of throwing, so the game still starts, only without the injection.
            if (account.Kind == AccountKind.统一通行证)
            {
                string nide8auth = await EnsureAgentAsync(Path.Combine(agentDir, "nide8auth.jar"), Nide8AuthUrl, cancellationToken).ConfigureAwait(false);
                if (nide8auth != null)
                {
                    // The jar path is quoted so that spaces in the application data folder
                    // survive; the text after "=" is the agent's argument.
                    args.Add("-javaagent:\"" + nide8auth + "\"=" + account.UnifiedPassServerId);
                }
                else
                {
                    warnings.Add("没能准备好 nide8auth.jar（网络不通？），本次启动不会注入统一通行证，游戏内可能登录失败。");
                }
            }
            else if (account.Kind == AccountKind.外置)
            {
                string authlib = await EnsureAuthlibInjectorAsync(agentDir, cancellationToken).ConfigureAwait(false);
                if (authlib != null)
                {
                    args.Add("-javaagent:\"" + authlib + "\"=" + account.ServerUrl);
                }
                else
                {
                    warnings.Add("没能准备好 authlib-injector.jar（网络不通？），本次启动不会注入外置登录，游戏内可能登录失败。");
                }
            }
            // Only entries flagged IsNewVersion get the client jar passed as a system property.
            if (_chain.Self.IsNewVersion)
            {
                args.Add("-Dminecraft.client.jar=\"" + ClientJarPath + "\"");
            }
            // Adds the OS name and version overrides only when the registry reports major version
            // 10 or higher.
            if (IsWindows10OrGreater())
            {
                args.Add("-Dos.name=\"Windows 10\" -Dos.version=10.0");
            }
            // All four fixed flag sets are always added, whatever the version or the user
            // settings.
            args.Add(string.Join(" ", DefaultGcArguments.Concat(DefaultAdvancedArguments).Concat(OptimizationGcArguments).Concat(OptimizationAdvancedArguments)));
            // Paths are wrapped in quotes here, so the template must contain the bare placeholder.
            // The classpath is built fresh on every call by walking all library entries.
            var placeholders = new Dictionary<string, string>
            {
                ["${natives_directory}"] = "\"" + nativesDirectory + "\"",
                ["${launcher_name}"] = launcherBrand,
                ["${launcher_version}"] = launcherVersion,
                ["${classpath}"] = "\"" + BuildClasspath() + "\"",
                ["${version_name}"] = "\"" + _chain.Self.Id + "\"",
                ["${library_directory}"] = "\"" + Path.Combine(_root, "libraries") + "\"",
                ["${classpath_separator}"] = ";"
            };
            // Placeholders with no entry in this map remain in the JVM text; only the game segment
            // is cleaned of leftovers.
            args.Add(ReplacePlaceholders(BuildJvmTemplate(), placeholders));
            args.Add(MainClass);
            return string.Join(" ", args);
        }

        /// <summary>
        /// Walks the entries after the first from the end backwards, then Self, so Self's arguments
        /// come last. Plain strings are kept; objects that carry a "rules" key are dropped without
        /// being evaluated; objects without "rules", and numbers, are kept as raw JSON text.
        /// </summary>
        private string BuildJvmTemplate()
        {
            var collected = new List<string>();
            foreach (MinecraftVersionEntry item in _chain.Entries.Skip(1).Reverse().Concat(new[] { _chain.Self }))
            {
                if (item.ArgumentsJvm is not JsonElement jvmArguments || jvmArguments.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (JsonElement argument in jvmArguments.EnumerateArray())
                {
                    if (argument.ValueKind != JsonValueKind.Object || !argument.TryGetProperty("rules", out _))
                    {
                        // Every space is stripped from each argument, so "-Dfoo=a b" becomes
                        // "-Dfoo=ab"; splitting on spaces later cannot break one argument into
                        // two.
                        collected.Add(ElementText(argument).Replace(" ", string.Empty));
                    }
                }
            }
            // The default template is used only when nothing at all was collected.
            return (collected.Count != 0) ? string.Join(" ", collected) : string.Join(" ", DefaultJvmTemplate);
        }

        /// <summary>
        /// Produces a ";"-joined list: plain libraries, then every library whose name starts with
        /// "optifine", then the client jar last. Later entries in the walk order, Self being last,
        /// can replace earlier ones with a newer version of the same group and artifact.
        /// </summary>
        private string BuildClasspath()
        {
            string librariesPath = Path.Combine(_root, "libraries");
            var libraries = new List<string>();
            var optifine = new List<string>();
            var seenCoordinates = new Dictionary<string, (string Version, string Path)>(StringComparer.OrdinalIgnoreCase);
            foreach (MinecraftVersionEntry entry in _chain.Entries.Skip(1).Reverse().Concat(new[] { _chain.Self }))
            {
                foreach (JsonElement library in entry.Libraries)
                {
                    string name = ReadString(library, "name");
                    if (string.IsNullOrEmpty(name) || !ShouldIncludeLibrary(library))
                    {
                        continue;
                    }
                    string[] parts = name.Split(':');
                    bool hasClassifier = parts.Length >= 4;
                    JsonElement downloads;
                    JsonElement classifiers;
                    // A name without a classifier whose downloads hold a non-empty "classifiers"
                    // object is left off the classpath; such entries are what ResolveNativesJar
                    // handles.
                    if (!hasClassifier && library.TryGetProperty("downloads", out downloads) && downloads.ValueKind == JsonValueKind.Object && downloads.TryGetProperty("classifiers", out classifiers) && classifiers.ValueKind == JsonValueKind.Object && classifiers.EnumerateObject().Any())
                    {
                        continue;
                    }
                    string jarPath = BuildLibraryPath(name, librariesPath);
                    if (jarPath == null || jarPath.Length <= 0)
                    {
                        continue;
                    }
                    // The name prefix chooses the list, but both lists share one seenCoordinates
                    // map, so a duplicate is found whichever list it went into.
                    List<string> target = (name.StartsWith("optifine", StringComparison.OrdinalIgnoreCase)) ? optifine : libraries;
                    // Coordinates with a classifier are always added and never deduplicated,
                    // because several classifiers of one artifact can be needed at once.
                    if (hasClassifier || parts.Length < 3)
                    {
                        target.Add(jarPath);
                        continue;
                    }
                    // Deduplication key is group:artifact only. For example, "g:a:1.2" seen after
                    // "g:a:1.10" is skipped, since 2 < 10, while "g:a:1.12" would replace it.
                    string key = parts[0] + ":" + parts[1];
                    string version = (parts.Length > 2) ? parts[2] : "0";
                    if (seenCoordinates.TryGetValue(key, out var seen))
                    {
                        if (CompareVersions(version, seen.Version) <= 0)
                        {
                            continue;
                        }
                        // The older jar is removed from both lists, because it may sit in the
                        // other list from the new one.
                        libraries.Remove(seen.Path);
                        optifine.Remove(seen.Path);
                    }
                    seenCoordinates[key] = (version, jarPath);
                    target.Add(jarPath);
                }
            }
            var list = new List<string>(libraries.Count + optifine.Count + 1);
            list.AddRange(libraries);
            list.AddRange(optifine);
            list.Add(ClientJarPath);
            return string.Join(";", list);
        }

        /// <summary>
        /// Maps a coordinate to a Maven-style path; any part count other than 3 or 4 returns null.
        /// For example, "org.lwjgl:lwjgl:3.2.2:natives-windows" gives
        /// libraries/org/lwjgl/lwjgl/3.2.2/lwjgl-3.2.2-natives-windows.jar.
        /// </summary>
        private static string BuildLibraryPath(string name, string librariesPath)
        {
            string[] segments = name.Split(':');
            if (segments.Length is not (3 or 4))
            {
                return null;
            }
            string component = segments[2];
            string classifier = ((segments.Length == 4) ? segments[3] : null);
            string extension = "jar";
            // A suffix "@ext" on the version or classifier replaces the default "jar" extension;
            // when the classifier also has one, the classifier's suffix wins because it is read
            // second.
            component = StripExtension(component, ref extension);
            classifier = ((classifier != null) ? StripExtension(classifier, ref extension) : null);
            string packagePath = segments[0].Replace('.', Path.DirectorySeparatorChar);
            string artifactName = ((classifier != null) ? (segments[1] + "-" + component + "-" + classifier + "." + extension) : (segments[1] + "-" + component + "." + extension));
            return Path.Combine(librariesPath, packagePath, segments[1], component, artifactName);
        }

        /// <summary>
        /// Returns the text before the first '@' and writes the text after it into extension;
        /// without an '@' both stay unchanged. For example, "1.0@zip" returns "1.0" and sets
        /// extension to "zip".
        /// </summary>
        private static string StripExtension(string value, ref string extension)
        {
            int atIndex = value.IndexOf('@');
            if (atIndex < 0)
            {
                return value;
            }
            extension = value.Substring(atIndex + 1);
            return value.Substring(0, atIndex);
        }

        /// <summary>
        /// Splits both strings on '.' and '-' and pads the shorter one with "0", so "1.0" equals
        /// "1.0.0". Numeric parts compare as numbers, so "1.12.10" is greater than "1.12.2"; other
        /// parts compare ordinally ignoring case, so "beta" is greater than "alpha".
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            if (string.Equals(left, right, StringComparison.Ordinal))
            {
                return 0;
            }
            string[] leftParts = left.Split('.', '-');
            string[] rightParts = right.Split('.', '-');
            int longest = Math.Max(leftParts.Length, rightParts.Length);
            for (int i = 0; i < longest; i++)
            {
                string leftPart = ((i >= leftParts.Length) ? "0" : leftParts[i]);
                string rightPart = ((i >= rightParts.Length) ? "0" : rightParts[i]);
                if (string.Equals(leftPart, rightPart, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                int nl;
                int nr;
                // A part is compared as a number only when both sides parse; "10" against "rc1"
                // falls through to the text comparison.
                if (int.TryParse(leftPart, out nl) && int.TryParse(rightPart, out nr))
                {
                    return nl.CompareTo(nr);
                }
                int comparison = string.Compare(leftPart, rightPart, StringComparison.OrdinalIgnoreCase);
                if (comparison != 0)
                {
                    return comparison;
                }
            }
            return 0;
        }

        /// <summary>
        /// Width and height are always passed, even in full screen mode.
        /// </summary>
        private static string BuildWindowSegment(int width, int height, bool fullScreen)
        {
            return (!fullScreen) ? string.Format("--width {0} --height {1}", width, height) : string.Format("--width {0} --height {1} --fullscreen", width, height);
        }

        /// <summary>
        /// When Self has a non-blank legacy argument string, only that string is used. Otherwise
        /// Self's game array is joined and then each further entry's arguments are appended after
        /// it, as an array for IsNewVersion entries and as the legacy string for the rest.
        /// </summary>
        private string BuildGameSegment(AccountProfile account, bool isVersionIsolation, string versionTypePrefix)
        {
            MinecraftVersionEntry self = _chain.Self;
            string template;
            if (!string.IsNullOrWhiteSpace(self.MinecraftArguments))
            {
                template = self.MinecraftArguments;
            }
            else
            {
                template = (self.IsNewVersion ? JoinGameElements(self) : string.Empty);
                foreach (MinecraftVersionEntry item in _chain.Entries.Skip(1))
                {
                    string arguments = ((!item.IsNewVersion) ? (item.MinecraftArguments ?? string.Empty) : JoinGameElements(item));
                    if (arguments.Length > 0)
                    {
                        template = ((template.Length != 0) ? (template + " " + arguments) : arguments);
                    }
                }
            }
            // Each tweaker string ends in a space, so it matches only when another token follows
            // it. The first one found is moved to the end of the template, and the trailing space
            // is then trimmed away.
            foreach (string tweaker in new[] { "--tweakClass optifine.OptiFineForgeTweaker ", "--tweakClass optifine.OptiFineTweaker " })
            {
                if (NetCompat.Contains(template, tweaker, StringComparison.Ordinal))
                {
                    template = template.Replace(tweaker, string.Empty).Trim();
                    template = (template + " " + tweaker).Trim();
                    break;
                }
            }
            // With version isolation the game runs in versions/<versionId> under the root;
            // otherwise it runs in the root itself.
            string gameDirectory = (isVersionIsolation ? Path.Combine(_root, "versions", _versionId) : _root);
            var placeholders = new Dictionary<string, string>
            {
                ["${auth_player_name}"] = account.Name,
                ["${version_name}"] = "\"" + _versionId + "\"",
                ["${assets_root}"] = "\"" + Path.Combine(_root, "assets") + "\"",
                ["${assets_index_name}"] = ResolveAssetsIndexName(),
                ["${auth_uuid}"] = ResolveUuid(account).Replace("-", string.Empty),
                ["${auth_access_token}"] = ResolveAccessToken(account),
                ["${user_type}"] = ((account.Kind == AccountKind.微软) ? "msa" : "Mojang"),
                ["${version_type}"] = "\"" + versionTypePrefix + "/" + ToTitleCase(ResolveVersionType()) + "\"",
                ["${user_properties}"] = "{}",
                ["${game_directory}"] = "\"" + gameDirectory + "\""
            };
            // Any placeholder left after the replacement is removed together with its option by
            // the cleanup that follows.
            string resolved = ReplacePlaceholders(template, placeholders);
            return CleanUnresolvedPlaceholders(resolved);
        }

        /// <summary>
        /// Same filtering as BuildJvmTemplate, but spaces inside an argument are kept, and a
        /// missing or non-array field yields an empty string.
        /// </summary>
        private static string JoinGameElements(MinecraftVersionEntry entry)
        {
            if (entry.ArgumentsGame is not JsonElement argumentsGame || argumentsGame.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }
            var parts = new List<string>();
            foreach (JsonElement argument in argumentsGame.EnumerateArray())
            {
                if (argument.ValueKind != JsonValueKind.Object || !argument.TryGetProperty("rules", out _))
                {
                    parts.Add(ElementText(argument));
                }
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// For example, "--demo ${x} --username Steve ${y}" becomes "--username Steve". Text that
        /// contains no "${" is returned unchanged, so its spacing is kept as it is.
        /// </summary>
        private static string CleanUnresolvedPlaceholders(string arguments)
        {
            if (!NetCompat.Contains(arguments, "${", StringComparison.Ordinal))
            {
                return arguments;
            }
            string text = OptionWithPlaceholder.Replace(arguments, string.Empty);
            text = LeftoverPlaceholder.Replace(text, string.Empty);
            return RepeatedSpace.Replace(text, " ").Trim();
        }

        /// <summary>
        /// Returns the first non-blank Assets value in Entries order, or an empty string when no
        /// entry sets one.
        /// </summary>
        private string ResolveAssetsIndexName()
        {
            foreach (MinecraftVersionEntry entry in _chain.Entries)
            {
                if (!string.IsNullOrWhiteSpace(entry.Assets))
                {
                    return entry.Assets;
                }
            }
            return string.Empty;
        }

        private string ResolveVersionType()
        {
            return (!string.IsNullOrWhiteSpace(_chain.Self.Type)) ? _chain.Self.Type : "release";
        }

        /// <summary>
        /// First checks versions/&lt;id&gt;/natives, then the first folder anywhere below the
        /// version folder whose name contains "natives". Errors during that search are ignored. If
        /// nothing is found it returns versions/&lt;id&gt;/&lt;id&gt;-natives, which may not exist;
        /// ExtractJar creates it.
        /// </summary>
        public string ResolveNativesDirectory()
        {
            string versionDir = Path.Combine(_root, "versions", _versionId);
            string natives = Path.Combine(versionDir, "natives");
            if (Directory.Exists(natives))
            {
                return natives;
            }
            try
            {
                string[] foundDirectories = (Directory.Exists(versionDir) ? Directory.GetDirectories(versionDir, "*natives*", SearchOption.AllDirectories) : Array.Empty<string>());
                if (foundDirectories.Length != 0)
                {
                    return foundDirectories[0];
                }
            }
            catch (Exception)
            {
            }
            return Path.Combine(versionDir, _versionId + "-natives");
        }

        /// 返回实际解压的文件数；解压失败的 jar 跳过而不中断
        public int ExtractNatives(string nativesDirectory, Action<string> onLog = null)
        {
            // Walks every entry, Self included, and counts the files written, not the jars. The
            // set stops a jar listed by several entries from being unpacked twice.
            int extracted = 0;
            var extractedJars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MinecraftVersionEntry entry in _chain.Entries)
            {
                foreach (JsonElement library in entry.Libraries)
                {
                    if (!ShouldIncludeLibrary(library))
                    {
                        continue;
                    }
                    string jarPath = ResolveNativesJar(library);
                    // A jar missing from disk is skipped without any log message; only a failure
                    // while extracting calls onLog.
                    if (jarPath == null || !File.Exists(jarPath) || !extractedJars.Add(jarPath))
                    {
                        continue;
                    }
                    try
                    {
                        extracted += ExtractJar(jarPath, nativesDirectory);
                    }
                    catch (Exception ex)
                    {
                        onLog?.Invoke("提示：解压 " + Path.GetFileName(jarPath) + " 失败（" + ex.Message + "），继续解其它包。");
                    }
                }
            }
            return extracted;
        }

        /// <summary>
        /// Handles two layouts. A name with a fourth part beginning "natives-" maps straight to a
        /// path when it fits the current architecture. Otherwise the "natives" map gives this OS's
        /// classifier, whose downloads path is used. Every other case returns null.
        /// </summary>
        private string ResolveNativesJar(JsonElement library)
        {
            string name = ReadString(library, "name");
            string librariesPath = Path.Combine(_root, "libraries");
            if (name == null)
            {
                return null;
            }
            string[] parts = name.Split(':');
            if (parts.Length > 3 && parts[3].StartsWith("natives-", StringComparison.OrdinalIgnoreCase))
            {
                if (!MatchesCurrentArchitecture(parts[3]))
                {
                    return null;
                }
                return BuildLibraryPath(name, librariesPath);
            }
            JsonElement downloads;
            JsonElement classifiers;
            JsonElement nativeMap;
            if (!library.TryGetProperty("downloads", out downloads) || downloads.ValueKind != JsonValueKind.Object || !downloads.TryGetProperty("classifiers", out classifiers) || classifiers.ValueKind != JsonValueKind.Object || !library.TryGetProperty("natives", out nativeMap) || nativeMap.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            string os = (NetCompat.IsWindows() ? "windows" : (NetCompat.IsMacOS() ? "osx" : "linux"));
            JsonElement osNative;
            if (!nativeMap.TryGetProperty(os, out osNative) || osNative.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // A "${arch}" in the classifier becomes "64" or "32" based on the OS bitness, for
            // example "natives-windows-${arch}" becomes "natives-windows-64".
            string classifier = osNative.GetString().Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
            JsonElement info;
            JsonElement pathElement;
            string entryPath;
            if (!classifiers.TryGetProperty(classifier, out info) || !info.TryGetProperty("path", out pathElement) || (entryPath = pathElement.GetString()) == null || entryPath.Length <= 0)
            {
                return null;
            }
            return Path.Combine(librariesPath, entryPath.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// An arm64 classifier matches only on an Arm64 OS. A classifier ending in "-x86" matches
        /// only on a 32-bit OS. Any other classifier always matches, so "natives-windows" is
        /// accepted everywhere.
        /// </summary>
        private static bool MatchesCurrentArchitecture(string classifier)
        {
            bool isArm64 = NetCompat.Contains(classifier, "arm64", StringComparison.OrdinalIgnoreCase);
            bool isX86 = !isArm64 && classifier.EndsWith("-x86", StringComparison.OrdinalIgnoreCase);
            bool currentIsArm64 = RuntimeInformation.OSArchitecture == Architecture.Arm64;
            bool currentIs64Bit = Environment.Is64BitOperatingSystem;
            return (isArm64 ? currentIsArm64 : (!isX86 || !currentIs64Bit));
        }

        /// <summary>
        /// Every file is written flat into nativesDirectory under its bare file name, overwriting
        /// what is there, so same-named files from different jars or folders keep the last one
        /// written. Directory entries and META-INF are skipped.
        /// </summary>
        private static int ExtractJar(string jarPath, string nativesDirectory)
        {
            Directory.CreateDirectory(nativesDirectory);
            int extracted = 0;
            using (ZipArchive archive = ZipFile.OpenRead(jarPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (!NetCompat.EndsWith(entry.FullName, '/') && !entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase))
                    {
                        string destination = Path.Combine(nativesDirectory, entry.Name);
                        entry.ExtractToFile(destination, true);
                        extracted++;
                    }
                }
                return extracted;
            }
        }

        /// 库的 rules 决定这个库在本平台是否参与解压/加载
        private static bool ShouldIncludeLibrary(JsonElement library)
        {
            // Without a non-empty rules array the library is always included.
            JsonElement rules;
            if (!library.TryGetProperty("rules", out rules) || rules.ValueKind != JsonValueKind.Array || rules.GetArrayLength() == 0)
            {
                return true;
            }
            // The last matching rule decides the result. For example, [allow, disallow os=windows]
            // gives false here, while [disallow os=osx] gives false because the only rule does not
            // match and allowed starts false.
            bool allowed = false;
            foreach (JsonElement rule in rules.EnumerateArray())
            {
                bool matches = true;
                JsonElement os;
                if (rule.TryGetProperty("os", out os) && os.ValueKind == JsonValueKind.Object)
                {
                    // An OS rule matches only when its name is "windows", compared in lower case,
                    // whatever the platform this runs on; other OS fields such as arch are not
                    // read.
                    matches = string.Equals(ReadString(os, "name")?.ToLowerInvariant(), "windows", StringComparison.Ordinal);
                }
                if (matches)
                {
                    JsonElement action;
                    // A matching rule with no action, or with any action other than "allow", sets
                    // allowed to false.
                    allowed = rule.TryGetProperty("action", out action) && string.Equals(action.GetString(), "allow", StringComparison.OrdinalIgnoreCase);
                }
            }
            return allowed;
        }

        private static string ElementText(JsonElement element)
        {
            // A string element gives its text; any other element gives its raw JSON text.
            if (element.ValueKind == JsonValueKind.String)
            {
                return element.GetString() ?? string.Empty;
            }
            return element.GetRawText();
        }

        /// <summary>
        /// Replaces each key in turn, in the dictionary's enumeration order, with ordinal matching.
        /// </summary>
        private static string ReplacePlaceholders(string template, Dictionary<string, string> placeholders)
        {
            string result = template;
            foreach (KeyValuePair<string, string> placeholder in placeholders)
            {
                NetCompat.Deconstruct(placeholder, out var key, out var value);
                result = NetCompat.Replace(result, key, value, StringComparison.Ordinal);
            }
            return result;
        }

        /// <summary>
        /// Returns null when the property is missing or is not a string, so callers only need a
        /// null check.
        /// </summary>
        private static string ReadString(JsonElement element, string name)
        {
            JsonElement value;
            return (!element.TryGetProperty(name, out value) || value.ValueKind != JsonValueKind.String) ? null : value.GetString();
        }

        /// <summary>
        /// Returns false off Windows and on any registry error. CurrentMajorVersionNumber has to be
        /// stored as an int.
        /// </summary>
        private static bool IsWindows10OrGreater()
        {
            if (!NetCompat.IsWindows())
            {
                return false;
            }
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    return key?.GetValue("CurrentMajorVersionNumber") is int version && version >= 10;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ToTitleCase(string value)
        {
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value);
        }

        /// <summary>
        /// A blank token becomes "0", so the token placeholder is always filled with a value.
        /// </summary>
        private static string ResolveAccessToken(AccountProfile account)
        {
            return (!string.IsNullOrWhiteSpace(account.AccessToken)) ? account.AccessToken : "0";
        }

        /// <summary>
        /// Uses the stored UUID when one is set. Otherwise it takes the MD5 of "OfflinePlayer:"
        /// plus the name and sets the RFC 4122 version 3 and variant bits, so the same name always
        /// yields the same UUID.
        /// </summary>
        private static string ResolveUuid(AccountProfile account)
        {
            string stored = account.Uuid;
            if (!string.IsNullOrWhiteSpace(stored))
            {
                return stored;
            }
            byte[] digest = NetCompat.Md5(Encoding.UTF8.GetBytes("OfflinePlayer:" + account.Name));
            digest[6] = (byte)((digest[6] & 0xF) | 0x30);
            digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
            return NetCompat.ToHexString(digest, false).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first entry whose versions/&lt;id&gt;/&lt;id&gt;.jar exists. Failing that,
        /// it builds the path from the last entry, or from Self when the chain has a single entry,
        /// even though that file is missing.
        /// </summary>
        private string ResolveClientJarPath()
        {
            foreach (MinecraftVersionEntry entry in _chain.Entries)
            {
                string jar = Path.Combine(_root, "versions", entry.Id, entry.Id + ".jar");
                if (File.Exists(jar))
                {
                    return jar;
                }
            }
            var lastAncestor = ((_chain.Entries.Count > 1) ? _chain.Entries[_chain.Entries.Count - 1] : _chain.Self);
            return Path.Combine(_root, "versions", lastAncestor.Id, lastAncestor.Id + ".jar");
        }

        private static async Task<string> EnsureAgentAsync(string targetPath, string url, CancellationToken cancellationToken)
        {
            // An existing non-empty file is reused without being checked again, so a stale or
            // damaged agent stays in use until it is deleted.
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
            {
                return targetPath;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // Any failure, including the timeout, cancellation by the caller, network
                    // errors or write errors, is caught and returns null; an empty response body
                    // also returns null.
                    timeout.CancelAfter(AgentDownloadTimeout);
                    byte[] bytes = await NetCompat.GetByteArrayAsync(Http, url, timeout.Token).ConfigureAwait(false);
                    if (bytes.Length == 0)
                    {
                        return null;
                    }
                    await NetCompat.WriteAllBytesAsync(targetPath, bytes, timeout.Token).ConfigureAwait(false);
                    return targetPath;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a JSON document for "download_url" and downloads that jar to authlib-injector.jar
        /// in the agent folder. A cached non-empty file skips both requests, and any failure
        /// returns null.
        /// </summary>
        private static async Task<string> EnsureAuthlibInjectorAsync(string agentDirectory, CancellationToken cancellationToken)
        {
            string targetPath = Path.Combine(agentDirectory, "authlib-injector.jar");
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
            {
                return targetPath;
            }
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeout.CancelAfter(AgentDownloadTimeout);
                    string metaJson = await NetCompat.GetStringAsync(Http, AuthlibLatestUrl, timeout.Token).ConfigureAwait(false);
                    using (JsonDocument document = JsonDocument.Parse(metaJson))
                    {
                        JsonElement downloadUrl;
                        string entryUrl;
                        // The nested download gets the caller's token, not this timeout, because
                        // EnsureAgentAsync sets up its own timeout for the jar.
                        return ((!document.RootElement.TryGetProperty("download_url", out downloadUrl) || (entryUrl = downloadUrl.GetString()) == null || entryUrl.Length <= 0) ? null : (await EnsureAgentAsync(targetPath, entryUrl, cancellationToken).ConfigureAwait(false)));
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Disposes the chain this builder loaded in its constructor.
        /// </summary>
        public void Dispose()
        {
            _chain.Dispose();
        }
    }
}
