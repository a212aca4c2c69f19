// Stand-ins for Mojang's profile, session and texture hosts (api.mojang.com,
// sessionserver.mojang.com, textures.minecraft.net) and for the Yggdrasil skin site's session
// profile: name → uuid, uuid → profile with the base64 "textures" property, and the skin PNGs,
// which are real 64×64 images drawn here.
using System.IO.Compression;
using System.Text;

namespace LanraLix.Stubs;

/// <summary>
/// Answers only for the three players in Players. Both profile routes build the same base64
/// textures property and differ only in the skin URL, and each skin is a flat PNG in a single
/// shade.
/// </summary>
public static class MojangHosts
{
    /// <summary>uuid → (name, slim model, skin colour).</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, bool Slim, byte Shade)> Players = new Dictionary<string, (string, bool, byte)>
    {
        [MicrosoftHosts.PlayerUuid] = (MicrosoftHosts.PlayerName, false, 0x40),
        ["9b15dea6606e47a4a241420251703c59"] = ("OfflineFamous", true, 0x80),
        ["5f1e0c1d2b3a49c8a7d6e5f4a3b2c1d0"] = ("SkinSteve", false, 0xC0),
    };

    public static byte[] Skin(string uuid) => Png(64, 64, Players[uuid].Shade);

    public static void Map(WebApplication app)
    {
        app.MapGet("/users/profiles/minecraft/{name}", (string name) =>
        {
            var player = Players.FirstOrDefault(p => string.Equals(p.Value.Name, name, StringComparison.OrdinalIgnoreCase));
            return player.Key is null ? Results.NoContent() : Results.Json(new { id = player.Key, name = player.Value.Name });
        }).RequireHost("api.mojang.com");
        app.MapGet("/session/minecraft/profile/{uuid}", (string uuid) => Profile(uuid, $"https://textures.minecraft.net/texture/{uuid}"))
            .RequireHost("sessionserver.mojang.com");
        app.MapGet("/texture/{uuid}", (string uuid) => Players.ContainsKey(uuid) ? Results.Bytes(Skin(uuid), "image/png") : Results.NotFound())
            .RequireHost("textures.minecraft.net");

        app.MapGet("/api/yggdrasil/sessionserver/session/minecraft/profile/{uuid}", (string uuid, HttpRequest request) =>
            Profile(uuid, $"{request.Scheme}://{request.Host}/api/yggdrasil/textures/{uuid}"));
        app.MapGet("/api/yggdrasil/textures/{uuid}", (string uuid) => Players.ContainsKey(uuid) ? Results.Bytes(Skin(uuid), "image/png") : Results.NotFound());
    }

    private static IResult Profile(string uuid, string skinUrl)
    {
        if (!Players.TryGetValue(uuid, out var player))
        {
            return Results.NoContent();
        }

        var skin = player.Slim ? $"{{\"url\":\"{skinUrl}\",\"metadata\":{{\"model\":\"slim\"}}}}" : $"{{\"url\":\"{skinUrl}\"}}";
        // The decoded textures JSON has no timestamp, which Mojang's session server puts in it,
        // and the property never carries a signature, even where Mojang would sign it.
        var textures = $"{{\"profileId\":\"{uuid}\",\"profileName\":\"{player.Name}\",\"textures\":{{\"SKIN\":{skin}}}}}";
        return Results.Json(new
        {
            id = uuid,
            name = player.Name,
            properties = new[] { new { name = "textures", value = Convert.ToBase64String(Encoding.UTF8.GetBytes(textures)) } },
        });
    }

    /// <summary>A grey RGBA PNG of the given size.</summary>
    private static byte[] Png(int width, int height, byte shade)
    {
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++)
            {
                raw.Write([shade, shade, shade, 255]);
            }
        }

        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
        {
            raw.Position = 0;
            raw.CopyTo(zlib);
        }

        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        png.Write(typed);
        var crc = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typed));
        png.Write(crc);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }

        return ~crc;
    }
}
