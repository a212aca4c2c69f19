/*
 * Supplies random loading-screen tips. It prefers a list read from catalog/tips.json under the
 * settings directory, and when that list is empty it uses the built-in catalog, which is loaded
 * lazily once. The constructor calls Reload, and Tips picks a source each time it is read.
 */
using LanraLix.Core.Compat;
using LanraLix.Core.Services;

namespace LanraLix.App.Services;

/// <summary>加载屏"游戏知识"文案：优先读 catalog/tips.json，缺失则回退到内置 TipsCatalog 兜底。</summary>
public sealed class TipsService
{
    private static readonly string TipsCachePath =
        Path.Combine(AppSettings.Directory, "catalog", "tips.json");

    /// <summary>内置兜底文案只读一次并缓存。</summary>
    private static readonly Lazy<IReadOnlyList<string>> FallbackTips = new(() =>
    {
        try
        {
            return new TipsCatalog().Load();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    });

    private List<string> _tips = new();

    public TipsService()
    {
        Reload();
    }

    public IReadOnlyList<string> Tips => _tips.Count > 0 ? _tips : FallbackTips.Value;

    /// <summary>从 catalog/tips.json 重新读取提示文案。</summary>
    public void Reload()
    {
        try
        {
            // If the file is absent, _tips keeps whatever an earlier Reload read.
            if (File.Exists(TipsCachePath))
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(TipsCachePath));
                // Blank entries are dropped, and a JSON null gives an empty list, which makes Tips
                // use the fallback.
                _tips = parsed?.Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? new List<string>();
            }
        }
        catch (Exception ex)
        {
            App.LogLine("读取提示文案缓存失败：" + ex.Message);
            // Clearing the list on a read or parse error routes Tips to the built-in fallback.
            _tips = new List<string>();
        }
    }

    /// <summary>随机抽一条提示文案（无可用文案时返回占位提示语）。</summary>
    public string Next()
    {
        var tips = Tips;
        return tips.Count > 0 ? tips[NetCompat.NextRandom(tips.Count)] : "（暂无提示）";
    }
}
