/*
 * Tests the text helpers used to show server details. They cover § formatting codes split into
 * styled segments, link detection in free text, latency levels and their names, ServerEntry JSON
 * round trips with the derived endpoint and address list, and mapping a server's login mode to the
 * account kind it requires.
 */
using System.Text.Json;
using LanraLix.Core.Launcher;
using LanraLix.Core.Models;
using LanraLix.Core.Protocol;
using LanraLix.Core.Text;

namespace LanraLix.Tests.Core;

public class ServerTextTests
{
    [Fact]
    public void Motd_codes_give_coloured_and_styled_segments()
    {
        // Style codes stack on the current colour, and a colour code clears the styles, as
        // §9§lA§eB shows: A is blue and bold, B is yellow and plain. §r drops the colour and every
        // style.
        var segments = MinecraftText.ParseSegments("plain§cred§lbold§oit§nun§mst§r reset§9§lA§eB");

        // Segment fields follow the text: colour, then bold, italic, underline and strikethrough,
        // matching §l, §o, §n and §m.
        Assert.Equal(
            new[]
            {
                new MinecraftTextSegment("plain", null, false, false, false, false),
                new MinecraftTextSegment("red", "#FF5555", false, false, false, false),
                new MinecraftTextSegment("bold", "#FF5555", true, false, false, false),
                new MinecraftTextSegment("it", "#FF5555", true, true, false, false),
                new MinecraftTextSegment("un", "#FF5555", true, true, true, false),
                new MinecraftTextSegment("st", "#FF5555", true, true, true, true),
                new MinecraftTextSegment(" reset", null, false, false, false, false),
                new MinecraftTextSegment("A", "#5555FF", true, false, false, false),
                new MinecraftTextSegment("B", "#FFFF55", false, false, false, false),
            },
            segments);
        // Null input gives no segments.
        Assert.Empty(MinecraftText.ParseSegments(null));
    }

    [Fact]
    public void Links_are_found_and_trailing_punctuation_stays_text()
    {
        var matches = UrlText.Find("官网 https://example.cn/a?b=1).群 http://x.org 和 ftp://no").ToList();

        Assert.Equal(2, matches.Count);
        // The start 3 skips 官网 and a space, and 26 equals the 24-character URL plus the
        // 2-character rest ")." that is split off as trailing text.
        Assert.Equal(new UrlMatch(3, 26, "https://example.cn/a?b=1", ")."), matches[0]);
        Assert.Equal(("http://x.org", ""), (matches[1].Url, matches[1].Rest));
        Assert.Empty(UrlText.Find("no links here"));
    }

    [Fact]
    public void Latency_levels_and_their_names()
    {
        Assert.Equal(StatusLevels.Good, StatusLevels.FromLatency(40));
        Assert.Equal(StatusLevels.Fair, StatusLevels.FromLatency(180));
        Assert.Equal(StatusLevels.Poor, StatusLevels.FromLatency(600));
        Assert.Equal("离线", StatusLevels.DisplayName(StatusLevels.Offline));
        // Any unknown level name falls back to 未检测.
        Assert.Equal("未检测", StatusLevels.DisplayName("something"));
    }

    [Fact]
    public void Server_entries_round_trip_the_catalog_json_and_list_the_main_address_first()
    {
        var json = """
            {"id":"s1","name":"Stand-in","address":"play.example","port":25570,"version":"1.20.1","loader":"Fabric",
             "region":"海外","categories":["生存","模组"],"loginMode":"正版","requiresCustomClient":true,
             "clientDownloads":[{"label":"网盘","url":"https://pan.example/x","extractCode":"abcd"}],
             "addresses":[{"label":"电信","host":"ct.play.example","port":25566}]}
            """;
        // The web defaults give camelCase names and case-insensitive reading, which match the
        // catalog JSON.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        var entry = JsonSerializer.Deserialize<ServerEntry>(json, web)!;
        // Serializing and reading back again shows the fields survive both directions.
        var again = JsonSerializer.Deserialize<ServerEntry>(JsonSerializer.Serialize(entry, web), web)!;

        // EndPoint is address:port when a port is set, and the bare address when none is set.
        Assert.Equal("play.example:25570", again.EndPoint);
        Assert.Equal(["生存", "模组"], again.Categories);
        Assert.True(again.RequiresCustomClient);
        Assert.Equal(new ClientDownload { Label = "网盘", Url = "https://pan.example/x", ExtractCode = "abcd" }, Assert.Single(again.ClientDownloads));
        // AllAddresses lists the main address and port first, then the labelled alternates.
        Assert.Equal(
            [("play.example", 25570), ("ct.play.example", 25566)],
            again.AllAddresses.Select(a => (a.Host, a.Port)));
        Assert.Equal("play.example", new ServerEntry { Address = "play.example" }.EndPoint);
        Assert.False(new ServerEntry().HasAddress);
    }

    [Theory]
    [InlineData("正版", AccountKind.微软)]
    [InlineData("离线", AccountKind.离线)]
    [InlineData("外置登录", AccountKind.外置)]
    [InlineData(null, null)]
    public void The_login_mode_names_the_account_kind(string? mode, AccountKind? kind)
    {
        // A null login mode requires no particular account kind; each known mode also needs a
        // non-empty description.
        Assert.Equal(kind, AccountMatcher.RequiredKind(new ServerEntry { LoginMode = mode }));
        if (kind is { } k) Assert.False(string.IsNullOrEmpty(AccountMatcher.Describe(k)));
    }
}
