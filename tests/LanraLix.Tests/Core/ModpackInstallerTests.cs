/*
 * Tests ModpackInstaller on archives built during the test: a CurseForge manifest pack, a Modrinth
 * index pack, a MultiMC instance and an archive already laid out as a game folder. The installer
 * gets a GameInstallationService and a CurseForge resolver pointed at the catalog endpoint. A
 * result reports the instance id and the files that could not be fetched, and it still counts as a
 * success when some files fail. With allowVersionDownload false the base version must already
 * exist; if it does not, the install fails before anything is written under versions.
 */
using System.IO.Compression;
using System.Text;
using LanraLix.Core.Launcher;
using LanraLix.Stubs;

namespace LanraLix.Tests.Core;

public class ModpackInstallerTests
{
    /// <summary>
    /// Each test gets a fresh installer; the resolver takes the catalog endpoint and the app's
    /// client key.
    /// </summary>
    private static ModpackInstaller Installer() => new(new GameInstallationService(),
        new ServerCurseForgeResolver(Stubs.Internet.CatalogEndpoint, LanraLix.App.Services.AppInfo.CatalogClientKey));

    /// <summary>
    /// Writes each (name, text) pair as a UTF-8 entry in a uniquely named zip under dir and returns
    /// its path. Entry names are used as given, so folders are only path prefixes.
    /// </summary>
    private static string Zip(TempFolder dir, params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(dir.Path, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Disposing the writer closes the entry before the next one is created, since a zip in
            // Create mode allows only one open entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
            writer.Write(text);
        }

        return path;
    }

    /// <summary>
    /// The manifest lists JEI plus project 1 file 2, which the catalog does not resolve, and names
    /// overrides/ as the folder copied into the instance.
    /// </summary>
    private static string CurseForgePack(TempFolder dir) => Zip(dir,
        ("manifest.json", """{"minecraft":{"version":"1.20.1","modLoaders":[{"id":"forge-47.2.0","primary":true}]},"name":"Pack CF","files":[{"projectID":238222,"fileID":4644453},{"projectID":1,"fileID":2}],"overrides":"overrides"}"""),
        ("overrides/config/jei.toml", "enabled = true"));

    [Fact]
    public async Task A_CurseForge_pack_installs_its_loader_resolves_files_and_lists_the_unresolved()
    {
        using var dir = new TempFolder();

        var result = await Installer().InstallAsync(CurseForgePack(dir), dir.Path, null, null, null, CancellationToken.None, allowVersionDownload: true);

        Assert.True(result.Success, result.Message);
        Assert.Equal("Pack CF", result.InstanceId);
        // The unresolved file is listed under the fallback name mods/<projectID>-<fileID>.jar,
        // here mods/1-2.jar.
        Assert.Equal(["mods/1-2.jar"], result.FailedFiles);
        var instance = Path.Combine(dir.Path, "versions", "Pack CF");
        Assert.Equal(CatalogServer.CurseFile("jei-1.20.1-forge-15.2.0.27.jar"), File.ReadAllBytes(Path.Combine(instance, "mods", "jei-1.20.1-forge-15.2.0.27.jar")));
        Assert.Equal("enabled = true", File.ReadAllText(Path.Combine(instance, "config", "jei.toml")));
        using var builder = new GameArgumentsBuilder(dir.Path, "Pack CF");
        // Installing the forge-47.2.0 loader makes the instance launch through BootstrapLauncher.
        Assert.Equal("cpw.mods.bootstraplauncher.BootstrapLauncher", builder.MainClass);
    }

    [Fact]
    public async Task A_Modrinth_pack_downloads_its_files_with_their_hashes()
    {
        using var dir = new TempFolder();
        var sodium = ModrinthHost.Projects[1];
        // Both file entries share one download URL. The first carries Sodium's true SHA-1 and
        // size, the second a sha1 of 0000, so only the second fails verification and gets listed.
        var archive = Zip(dir,
            ("modrinth.index.json", $$"""{"name":"Pack MR","dependencies":{"minecraft":"1.20.1","fabric-loader":"0.16.9"},"files":[{"path":"mods/sodium.jar","hashes":{"sha1":"{{GameFolder.Sha1(sodium.File)}}"},"downloads":["https://cdn.modrinth.com/data/{{sodium.Id}}/sodium-1.20.1.jar"],"fileSize":{{sodium.File.Length}}},{"path":"mods/bad.jar","hashes":{"sha1":"0000"},"downloads":["https://cdn.modrinth.com/data/{{sodium.Id}}/sodium-1.20.1.jar"]}]}"""),
            ("overrides/options.txt", "lang:zh_cn"));

        // "My MR" replaces the pack's own name "Pack MR" as the instance id.
        var result = await Installer().InstallAsync(archive, dir.Path, "My MR", null, null, CancellationToken.None, allowVersionDownload: true);

        Assert.True(result.Success, result.Message);
        Assert.Equal("My MR", result.InstanceId);
        Assert.Equal(["mods/bad.jar"], result.FailedFiles);
        Assert.Equal(sodium.File, File.ReadAllBytes(Path.Combine(dir.Path, "versions", "My MR", "mods", "sodium.jar")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "versions", "My MR", "options.txt")));
        // The fabric-loader dependency is installed as its own version named
        // fabric-loader-<loader>-<game>, here fabric-loader-0.16.9-1.20.1.
        Assert.True(File.Exists(Path.Combine(dir.Path, "versions", "fabric-loader-0.16.9-1.20.1", "fabric-loader-0.16.9-1.20.1.json")));
    }

    [Fact]
    public async Task MultiMC_and_offline_archives_install_over_an_existing_base_version_without_downloads()
    {
        using var game = new GameFolder().WithVanilla();
        using var dir = new TempFolder();
        // The instance name comes from instance.cfg and the base version from the net.minecraft
        // component. Files under .minecraft end up in the instance's version folder.
        var multiMc = Zip(dir,
            ("Inst/instance.cfg", "InstanceType=OneSix\nname=MMC Pack\n"),
            ("Inst/mmc-pack.json", """{"components":[{"uid":"net.minecraft","version":"1.20.1"}]}"""),
            ("Inst/.minecraft/mods/a.jar", "a"));
        // This archive is already shaped like a game folder, with a version JSON that inherits
        // 1.20.1; its top-level files land in versions/Offline.
        var offline = Zip(dir,
            ("versions/Offline/Offline.json", """{"id":"Offline","inheritsFrom":"1.20.1"}"""),
            ("mods/b.jar", "b"),
            ("options.txt", "fov:1.0"));

        var fromMultiMc = await Installer().InstallAsync(multiMc, game.Root, null, null, null, CancellationToken.None, allowVersionDownload: false);
        var fromOffline = await Installer().InstallAsync(offline, game.Root, null, null, null, CancellationToken.None, allowVersionDownload: false);

        Assert.True(fromMultiMc.Success, fromMultiMc.Message);
        Assert.Equal("a", File.ReadAllText(Path.Combine(game.Root, "versions", "MMC Pack", "mods", "a.jar")));
        Assert.True(fromOffline.Success, fromOffline.Message);
        Assert.Equal("Offline", fromOffline.InstanceId);
        Assert.Equal("b", File.ReadAllText(Path.Combine(game.Root, "versions", "Offline", "mods", "b.jar")));
        // Every installed version, the two new ones included, must resolve against the existing
        // 1.20.1.
        Assert.All(new GameInstallationService().GetInstalledVersions(game.Root), v => Assert.True(v.IsUsable));
    }

    [Fact]
    public async Task Without_version_downloads_a_missing_base_version_fails_with_its_name()
    {
        using var dir = new TempFolder();

        // 1.20.1 is absent from the empty folder, so the install must fail, name that version and
        // leave no versions folder.
        var result = await Installer().InstallAsync(CurseForgePack(dir), dir.Path, null, null, null, CancellationToken.None, allowVersionDownload: false);

        Assert.False(result.Success);
        Assert.Contains("1.20.1", result.Message);
        Assert.False(Directory.Exists(Path.Combine(dir.Path, "versions")));
    }
}
