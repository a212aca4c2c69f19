/*
 * Tests JavaRuntimeService detection, installation and version choice, and ModDownloadService
 * search and download, against the hosts in LanraLix.Stubs. Detect runs on an empty runtimes
 * folder, so the only JDK it can find is the one JAVA_HOME names. The tests flip static switches
 * on AdoptiumHost and ModrinthHost to make a single download fail, and check that a failure leaves
 * no folder or extra file behind.
 */
using LanraLix.Core.Launcher;
using LanraLix.Stubs;

namespace LanraLix.Tests.Core;

public class JavaAndModDownloadTests
{
    [Fact]
    public void Detect_finds_the_JDK_named_by_JAVA_HOME_and_PickBest_applies_the_version_rules()
    {
        using var runtimes = new TempFolder();

        // The runtimes folder is new and empty, so the single result comes from JAVA_HOME.
        var found = new JavaRuntimeService(runtimes.Path).Detect();

        var jdk = Assert.Single(found);
        Assert.Equal((17, "17.0.9", true), (jdk.MajorVersion, jdk.Version, jdk.Is64Bit));
        Assert.StartsWith(Path.Combine(AdoptiumHost.JdkFolder, "bin"), jdk.JavaPath);
        // This JDK 17 meets 1.20.1's requirement of 17, but 1.12.2 accepts only Java 8, so nothing
        // is picked for it.
        Assert.Equal(jdk, JavaRuntimeService.PickBest(found, "1.20.1", 17));
        Assert.Null(JavaRuntimeService.PickBest(found, "1.12.2", 8));
    }

    [Fact]
    public async Task InstallAsync_downloads_checks_and_unpacks_the_JDK_and_refuses_a_bad_hash()
    {
        using var runtimes = new TempFolder();
        var service = new JavaRuntimeService(runtimes.Path);

        var java = await service.InstallAsync(21);

        Assert.Equal(21, java.MajorVersion);
        // The install unpacks under runtimes/jdk-<major>, keeps the archive's own top folder
        // jdk-21.0.9+9, and points at bin/javaw.exe.
        Assert.Equal(Path.Combine(runtimes.Path, "jdk-21", "jdk-21.0.9+9", "bin", "javaw.exe"), java.JavaPath);

        // With Tampered set for major 11, the served archive fails its SHA-256 check; the install
        // must throw and must not leave a jdk-11 folder.
        AdoptiumHost.Tampered[11] = true;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.InstallAsync(11));
        Assert.Contains("SHA-256", error.Message);
        Assert.False(Directory.Exists(Path.Combine(runtimes.Path, "jdk-11")));
    }

    [Fact]
    public async Task Mod_search_honours_the_query_and_the_loader()
    {
        var service = new ModDownloadService();

        var byQuery = await service.SearchAsync("sodium", "1.20.1", "Fabric");
        // An empty query with the Forge loader still filters down to the single Forge-compatible
        // project.
        var forForge = await service.SearchAsync("", "1.20.1", "Forge");
        // The fourth argument "shader" narrows the result to a single shader pack even with no
        // loader.
        var shaders = await service.SearchAsync("", "1.20.1", null, "shader");

        Assert.Equal("AANobbMI", Assert.Single(byQuery).ProjectId);
        Assert.Equal("entityculling", Assert.Single(forForge).Slug);
        Assert.Equal("complementary-reimagined", Assert.Single(shaders).Slug);
    }

    [Fact]
    public async Task Mods_Iris_with_Sodium_and_the_OptiFine_installer_are_saved()
    {
        using var dir = new TempFolder();
        var service = new ModDownloadService();
        var mods = Path.Combine(dir.Path, "mods");

        var entityCulling = await service.DownloadAsync("NNAgCjsB", "1.20.1", "Forge", mods);
        // CutShort truncates the file served for this project, so the second download must report
        // failure. It is removed at once so the later downloads arrive whole.
        ModrinthHost.CutShort["NNAgCjsB"] = true;
        var broken = await service.DownloadAsync("NNAgCjsB", "1.20.1", "Forge", mods);
        ModrinthHost.CutShort.TryRemove("NNAgCjsB", out _);
        // Asking for 1.20.4 is expected to find no matching file and to fail without writing
        // anything.
        var missing = await service.DownloadAsync("AANobbMI", "1.20.4", "Fabric", mods);
        var iris = await service.DownloadIrisAsync("1.20.1", "Fabric", mods);
        // The OptiFine installer goes to the folder passed in, not to mods.
        var optifine = await service.DownloadOptiFineAsync("1.20.1", dir.Path);

        Assert.True(entityCulling.Success, entityCulling.Message);
        Assert.Equal(ModrinthHost.Projects[3].File, File.ReadAllBytes(entityCulling.FilePath!));
        Assert.False(broken.Success);
        // The three files are entity culling, Iris and the Sodium it pulls in; the two failed
        // downloads add no files of their own.
        Assert.Equal(3, Directory.GetFiles(mods).Length);
        Assert.False(missing.Success);
        Assert.True(iris.Success, iris.Message);
        Assert.True(File.Exists(Path.Combine(mods, "iris-1.20.1.jar")));
        Assert.True(File.Exists(Path.Combine(mods, "sodium-1.20.1.jar")));
        Assert.True(optifine.Success, optifine.Message);
        Assert.Equal(ModrinthHost.OptiFineInstaller, File.ReadAllBytes(Path.Combine(dir.Path, ModrinthHost.OptiFineFile)));
    }
}
