// Stand-ins for the hosts GameArgumentsBuilder downloads its login agents from:
// authlib-injector.yushi.moe (latest.json and the jar) and login.mc-user.com:233 (nide8auth).
// The jars are small zips built here with a manifest naming the agent class; the same class
// always gives the same bytes.
using System.IO.Compression;
using System.Text;

namespace LanraLix.Stubs;

public static class AgentHosts
{
    public static readonly byte[] AuthlibJar = AgentJar("standin.agent.AuthlibAgent");
    public static readonly byte[] Nide8Jar = AgentJar("standin.agent.Nide8Agent");

    public static void Map(WebApplication app)
    {
        app.MapGet("/artifact/latest.json", () => Results.Json(new
        {
            build_number = 53,
            version = "1.2.5",
            download_url = "https://authlib-injector.yushi.moe/artifact/53/authlib-injector-1.2.5.jar",
        })).RequireHost("authlib-injector.yushi.moe");
        app.MapGet("/artifact/53/authlib-injector-1.2.5.jar", () => Results.Bytes(AuthlibJar, "application/java-archive"))
            .RequireHost("authlib-injector.yushi.moe");
        app.MapGet("/index/jar", () => Results.Bytes(Nide8Jar, "application/java-archive")).RequireHost("login.mc-user.com");
    }

    internal static byte[] AgentJar(string premainClass)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            var entry = zip.CreateEntry("META-INF/MANIFEST.MF");
            entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var writer = new StreamWriter(entry.Open(), Encoding.ASCII);
            writer.Write($"Manifest-Version: 1.0\r\nPremain-Class: {premainClass}\r\n\r\n");
        }

        return buffer.ToArray();
    }
}
