namespace LanraLix.Tests.App;

/// <summary>
/// The App's services share one settings folder (AppSettings.Directory) and the catalog stand-in's
/// state, so their tests run one after another.
/// </summary>
[CollectionDefinition("App")]
public sealed class AppCollection;
