using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LanraLix.Stubs;

namespace LanraLix.Tests;

/// <summary>
/// Starts the stand-ins once, before any test runs, and points this process at them: HTTPS_PROXY
/// for the product's HttpClients, SSL_CERT_FILE (in the native environment too, where OpenSSL
/// reads it) for the stand-in CA, JAVA_HOME for the stand-in JDK, and XDG_CONFIG_HOME so that nothing is written to the user's
/// own application data.
/// </summary>
public static class Stubs
{
    public static string Folder { get; } = Directory.CreateTempSubdirectory("lanralix-stubs-").FullName;

    public static StubInternet Internet { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        Internet = StubInternet.StartAsync(Path.Combine(Folder, "internet")).GetAwaiter().GetResult();
        Set("HTTPS_PROXY", Internet.ProxyUrl);
        Set("SSL_CERT_FILE", Internet.Certificates.CaPath);
        Set("JAVA_HOME", AdoptiumHost.JdkFolder);
        Set("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
    }

    private static void Set(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        setenv(name, value, 1);
    }

    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int setenv(string name, string value, int overwrite);
}
