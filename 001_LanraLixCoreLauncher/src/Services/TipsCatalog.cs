using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LanraLix.Core.Services;

/// <summary>
/// 内置的加载屏提示文案（随程序集嵌入的 tips.json），远程文案缺失时兜底。
/// </summary>
public sealed class TipsCatalog
{
    private const string ResourceName = "LanraLix.Core.Resources.tips.json";

    public IReadOnlyList<string> Load()
    {
        using var stream = typeof(TipsCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("内置提示文案缺失：" + ResourceName);
        return (JsonSerializer.Deserialize<List<string>>(stream) ?? new List<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();
    }
}
