// Plain stand-ins for the Microsoft sign-in chain: login.microsoftonline.com (device code, token,
// refresh), user.auth.xboxlive.com, xsts.auth.xboxlive.com and api.minecraftservices.com. Each
// token is issued by one step and checked by the next; a device code stays pending until the
// code is approved on the verification page (POST user_code to /devicelogin).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace LanraLix.Stubs;

/// <summary>
/// Unlike the real sign-in chain, tokens are opaque strings held in memory, tagged with the step
/// that issued them, and never expire, whatever expires_in says. client_id is recorded but never
/// checked, and no scope or client secret is read. A device code is approved by posting its user
/// code to /devicelogin instead of by signing in, and a refresh token works only once because it is
/// removed when used.
/// </summary>
public static class MicrosoftHosts
{
    public const string PlayerName = "MsPlayer";
    public const string PlayerUuid = "7e3b1f2a9c4d4e5fa6b7c8d9e0f1a2b3";
    private const string Login = "login.microsoftonline.com";

    private static readonly ConcurrentDictionary<string, (string UserCode, bool Approved)> DeviceCodes = new();
    private static readonly ConcurrentDictionary<string, string> Tokens = new();

    /// <summary>The client_id of the last device-code or token request.</summary>
    public static string? LastClientId { get; private set; }

    public static void Map(WebApplication app)
    {
        app.MapPost("/consumers/oauth2/v2.0/devicecode", (HttpRequest request) =>
        {
            LastClientId = request.Form["client_id"].ToString();
            var device = NewToken("device");
            var userCode = Random.Shared.Next(100000, 999999).ToString();
            DeviceCodes[device] = (userCode, false);
            return Results.Json(new { device_code = device, user_code = userCode, verification_uri = $"https://{Login}/devicelogin", expires_in = 900, interval = 2 });
        }).RequireHost(Login);

        app.MapPost("/devicelogin", (HttpRequest request) =>
        {
            var userCode = request.Form["user_code"].ToString();
            var entry = DeviceCodes.FirstOrDefault(d => d.Value.UserCode == userCode);
            if (entry.Key == null)
            {
                return Results.NotFound();
            }

            DeviceCodes[entry.Key] = (userCode, true);
            return Results.Ok();
        }).RequireHost(Login);

        app.MapPost("/consumers/oauth2/v2.0/token", (HttpRequest request) =>
        {
            var form = request.Form;
            LastClientId = form["client_id"].ToString();
            switch (form["grant_type"].ToString())
            {
                case "urn:ietf:params:oauth:grant-type:device_code":
                    if (!DeviceCodes.TryGetValue(form["device_code"].ToString(), out var device))
                    {
                        return OAuthError("expired_token");
                    }

                    if (!device.Approved)
                    {
                        return OAuthError("authorization_pending");
                    }

                    DeviceCodes.TryRemove(form["device_code"].ToString(), out _);
                    return IssueMicrosoftTokens();
                case "refresh_token":
                    return Tokens.TryRemove(form["refresh_token"].ToString(), out var kind) && kind == "refresh"
                        ? IssueMicrosoftTokens()
                        : OAuthError("invalid_grant");
                default:
                    return OAuthError("unsupported_grant_type");
            }
        }).RequireHost(Login);

        app.MapPost("/user/authenticate", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var ticket = body?["Properties"]?["RpsTicket"]?.GetValue<string>() ?? string.Empty;
            if (!ticket.StartsWith("d=", StringComparison.Ordinal) || !Tokens.TryGetValue(ticket[2..], out var kind) || kind != "ms-access")
            {
                return Results.Unauthorized();
            }

            return XboxToken(NewToken("xbl"));
        }).RequireHost("user.auth.xboxlive.com");

        app.MapPost("/xsts/authorize", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var user = body?["Properties"]?["UserTokens"]?[0]?.GetValue<string>() ?? string.Empty;
            if (!Tokens.TryGetValue(user, out var kind) || kind != "xbl")
            {
                return Results.Json(new { XErr = 2148916233L }, AsWritten, statusCode: 401);
            }

            return XboxToken(NewToken("xsts"));
        }).RequireHost("xsts.auth.xboxlive.com");

        app.MapPost("/authentication/login_with_xbox", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var identity = body?["identityToken"]?.GetValue<string>() ?? string.Empty;
            var parts = identity.StartsWith($"XBL3.0 x={UserHash};", StringComparison.Ordinal) ? identity.Split(';', 2) : [];
            if (parts.Length != 2 || !Tokens.TryGetValue(parts[1], out var kind) || kind != "xsts")
            {
                return Results.Json(new { errorMessage = "Invalid identity token" }, statusCode: 401);
            }

            return Results.Json(new { access_token = NewToken("mc"), token_type = "Bearer", expires_in = 86400 });
        }).RequireHost("api.minecraftservices.com");

        app.MapGet("/minecraft/profile", (HttpRequest request) =>
        {
            var bearer = request.Headers.Authorization.ToString();
            // The profile answer is always the fixed player, with an empty skins list and no capes
            // field, whichever Minecraft token is shown.
            return bearer.StartsWith("Bearer ", StringComparison.Ordinal) && Tokens.TryGetValue(bearer[7..], out var kind) && kind == "mc"
                ? Results.Json(new { id = PlayerUuid, name = PlayerName, skins = Array.Empty<object>() })
                : Results.Unauthorized();
        }).RequireHost("api.minecraftservices.com");
    }

    private const string UserHash = "stand-in-uhs";

    private static string NewToken(string kind)
    {
        var token = kind + "-" + Guid.NewGuid().ToString("N");
        Tokens[token] = kind;
        return token;
    }

    private static IResult IssueMicrosoftTokens()
        => Results.Json(new { token_type = "Bearer", access_token = NewToken("ms-access"), refresh_token = NewToken("refresh"), expires_in = 3600 });

    private static IResult OAuthError(string error)
        => Results.Json(new { error, error_description = error }, statusCode: 400);

    private static IResult XboxToken(string token)
        => Results.Json(new { Token = token, DisplayClaims = new { xui = new[] { new { uhs = UserHash } } } }, AsWritten);

    private static readonly System.Text.Json.JsonSerializerOptions AsWritten = new();
}
