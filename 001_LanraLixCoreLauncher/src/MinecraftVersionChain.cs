/*
 * Loads a version JSON and then follows inheritsFrom to its parents, reading each file from
 * versions/<id>/<id>.json under the game root. Each file is parsed into a MinecraftVersionEntry.
 * Entries are ordered from the requested version (Self) to its furthest parent. The parsed
 * JsonDocuments are held until Dispose, while the entries keep cloned elements and copied strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LanraLix.Core.Launcher;

internal sealed class MinecraftVersionChain : System.IDisposable
{
    private readonly List<JsonDocument> _documents = new();
    private readonly List<MinecraftVersionEntry> _entries = new();

    private MinecraftVersionChain()
    {
    }

    public IReadOnlyList<MinecraftVersionEntry> Entries => _entries;
    /// <summary>
    /// Throws when the list is empty. That happens only if versionId is blank or maxDepth is zero
    /// or less, because otherwise the first file is either loaded or Load throws.
    /// </summary>
    public MinecraftVersionEntry Self => _entries[0];

    public static MinecraftVersionChain Load(string gameRoot, string versionId, int maxDepth = 5)
    {
        var chain = new MinecraftVersionChain();
        try
        {
            var visited = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            string? current = versionId;

            // The walk ends after maxDepth files, at a blank id, at an id already seen (compared
            // case-insensitively), or at a missing parent file; only a missing first file is an
            // error.
            for (var depth = 0; depth < maxDepth && !string.IsNullOrWhiteSpace(current); depth++)
            {
                if (!visited.Add(current))
                    break;

                var directory = Path.Combine(gameRoot, "versions", current);
                var jsonPath = Path.Combine(directory, current + ".json");
                if (!File.Exists(jsonPath))
                {
                    if (depth == 0)
                        throw new FileNotFoundException("找不到版本 JSON：" + jsonPath);
                    break;
                }

                var document = JsonDocument.Parse(File.ReadAllText(jsonPath));
                chain._documents.Add(document);
                // visited.Contains already includes current, so a self-reference or a link back to
                // an earlier id is cleared; for example, A to B to A loads A and B and then stops.
                var entry = MinecraftVersionEntry.Parse(document.RootElement, jsonPath, directory, visited.Contains);
                chain._entries.Add(entry);
                current = entry.InheritsFrom;
            }

            return chain;
        }
        catch
        {
            // Any failure, including a parse error, disposes the documents already parsed before
            // rethrowing, so the caller never receives a partial chain.
            chain.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var document in _documents)
            document.Dispose();
        _documents.Clear();
    }
}

/// <summary>
/// Holds the fields of one version JSON; InheritsFrom and the argument arrays use private set
/// because Parse assigns them after the initializer.
/// </summary>
internal sealed class MinecraftVersionEntry
{
    public string Id { get; private init; } = string.Empty;
    public string? Type { get; private init; }
    public string? MainClass { get; private init; }
    public string? InheritsFrom { get; private set; }
    public string? Assets { get; private init; }
    public string? MinecraftArguments { get; private init; }
    public JsonElement? ArgumentsGame { get; private set; }
    public JsonElement? ArgumentsJvm { get; private set; }
    public List<JsonElement> Libraries { get; private init; } = new();
    public string JsonPath { get; private init; } = string.Empty;
    public string Directory { get; private init; } = string.Empty;
    /// <summary>
    /// True only when arguments.game is present as an array.
    /// </summary>
    public bool IsNewVersion => ArgumentsGame?.ValueKind == JsonValueKind.Array;

    internal static MinecraftVersionEntry Parse(JsonElement root, string jsonPath, string directory, System.Func<string, bool> isVisited)
    {
        // Id falls back to the file name without .json, and Assets falls back to assetIndex.id.
        // ReadString returns null for non-string values, so a numeric id also falls back.
        var entry = new MinecraftVersionEntry
        {
            Id = ReadString(root, "id") ?? Path.GetFileNameWithoutExtension(jsonPath),
            Type = ReadString(root, "type"),
            MainClass = ReadString(root, "mainClass"),
            InheritsFrom = ReadString(root, "inheritsFrom"),
            MinecraftArguments = ReadString(root, "minecraftArguments"),
            Assets = ReadString(root, "assets") ?? ReadNestedString(root, "assetIndex", "id"),
            JsonPath = jsonPath,
            Directory = directory
        };

        // Avoid A -> B -> A loops. An inheritsFrom entry in the current visited
        // chain is ignored to prevent a loop.
        if (entry.InheritsFrom != null && isVisited(entry.InheritsFrom))
            entry.InheritsFrom = null;

        // The argument arrays and libraries are cloned so they stay valid after
        // MinecraftVersionChain disposes the document.
        if (root.TryGetProperty("arguments", out var arguments)
            && arguments.ValueKind == JsonValueKind.Object)
        {
            if (arguments.TryGetProperty("game", out var game) && game.ValueKind == JsonValueKind.Array)
                entry.ArgumentsGame = game.Clone();
            if (arguments.TryGetProperty("jvm", out var jvm) && jvm.ValueKind == JsonValueKind.Array)
                entry.ArgumentsJvm = jvm.Clone();
        }

        if (root.TryGetProperty("libraries", out var libraries) && libraries.ValueKind == JsonValueKind.Array)
            foreach (var library in libraries.EnumerateArray())
                entry.Libraries.Add(library.Clone());

        return entry;
    }

    private static string? ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static string? ReadNestedString(JsonElement root, string name, string nested)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? ReadString(value, nested)
            : null;
}
