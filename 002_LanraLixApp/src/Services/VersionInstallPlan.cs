/*
 * Holds the chosen install settings; Loader and Shader use the NoLoader and NoShader markers for
 * nothing.
 */
namespace LanraLix.App.Services;

/// <summary>安装版本子页收集到的意图：要装哪个 Minecraft、装什么加载器/光影、叫什么名字。</summary>
public sealed record VersionInstallPlan(
    string GameVersion,
    string TargetName,
    string Loader,
    string? LoaderVersion,
    string Shader)
{
    public const string NoLoader = "不安装";
    public const string NoShader = "不安装";

    /// <summary>
    /// Init-only and false unless set.
    /// </summary>
    public bool Overwrite { get; init; }
}
