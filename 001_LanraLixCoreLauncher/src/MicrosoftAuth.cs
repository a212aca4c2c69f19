/*
 * Signs a user in with a Microsoft account and turns that sign-in into a Minecraft Java profile.
 * The caller first calls StartDeviceCodeAsync and shows the user code and verification URI. It
 * then calls PollForTokenAsync with the same DeviceCode until the user approves in a browser;
 * RefreshAsync can instead renew a saved refresh token. CompleteAsync chains four HTTP calls (Xbox
 * Live user token, XSTS token, Minecraft login, profile read), each feeding the next. All requests
 * share one static HttpClient, and the failures the code detects are raised as
 * MicrosoftAuthException with a message meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 微软正版登录：设备代码流 →（Xbox Live → XSTS）→ Minecraft 账号 → 正版档案。
/// </summary>
public static class MicrosoftAuth
{
    /// <summary>微软 OAuth 应用的 Application (client) ID；App 的 MicrosoftClientId 设置填了时换成它。</summary>
    public static string ClientId { get; set; } = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// offline_access is requested so the token endpoint also returns a refresh token, which
    /// RefreshAsync later sends back.
    /// </summary>
    private const string Scope = "XboxLive.signin offline_access";

    /// <summary>
    /// The device-code request goes to the first endpoint; both polling and refresh post to the
    /// token endpoint.
    /// </summary>
    private const string DeviceCodeUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";
    private const string TokenUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";
    private const string XblUrl = "https://user.auth.xboxlive.com/user/authenticate";
    private const string XstsUrl = "https://xsts.auth.xboxlive.com/xsts/authorize";
    private const string McLoginUrl = "https://api.minecraftservices.com/authentication/login_with_xbox";
    private const string McProfileUrl = "https://api.minecraftservices.com/minecraft/profile";

    /// <summary>
    /// One shared client for every call in this class, so the default headers set in CreateClient
    /// apply to all requests and connections are reused.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The 30-second limit applies to each request separately, including every single poll in
        // PollForTokenAsync.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MCSL/0.1 (+https://launcher.example)");
        // Every response here is read as JSON through TryParse, so JSON is the only type asked
        // for.
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    /// <summary>向微软申请一个设备代码（用户在浏览器输入它完成登录）。</summary>
    public static async Task<DeviceCode> StartDeviceCodeAsync(CancellationToken cancellationToken = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["scope"] = Scope,
        });
        using var response = await Http.PostAsync(DeviceCodeUrl, content, cancellationToken).ConfigureAwait(false);
        string body = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so ExtractOAuthError can show Microsoft's own
        // error text.
        if (!response.IsSuccessStatusCode)
        {
            throw new MicrosoftAuthException("申请微软登录代码失败：" + ExtractOAuthError(body));
        }
        using JsonDocument document = TryParse(body)
            ?? throw new MicrosoftAuthException("微软返回的设备代码不是合法 JSON，请稍后重试。");
        JsonElement root = document.RootElement;
        string? deviceCode = GetString(root, "device_code");
        string? userCode = GetString(root, "user_code");
        string? verificationUri = GetString(root, "verification_uri");
        // All three values are required; the user needs the user code and URI, and polling needs
        // the device code.
        if (string.IsNullOrWhiteSpace(deviceCode) || string.IsNullOrWhiteSpace(userCode) || string.IsNullOrWhiteSpace(verificationUri))
        {
            throw new MicrosoftAuthException("微软没有返回有效的设备代码，请稍后重试。");
        }
        // A missing expires_in falls back to 900 seconds and a missing interval to 5; the interval
        // is floored at 2, so a reply of 1 becomes 2.
        return new DeviceCode(deviceCode, userCode, verificationUri, GetInt(root, "expires_in", 900), Math.Max(2, GetInt(root, "interval", 5)));
    }

    /// <summary>轮询微软，直到用户在设备代码流中完成授权；授权码到期或被拒绝时抛出异常。</summary>
    public static async Task<MicrosoftToken> PollForTokenAsync(
        DeviceCode device,
        IProgress<string>? status = null,
        CancellationToken cancellationToken = default)
    {
        // Floored again because DeviceCode is a public record that a caller can build with any
        // values.
        int interval = Math.Max(2, device.IntervalSeconds);
        // The deadline uses the local clock and is at least 60 seconds away; for example,
        // ExpiresInSeconds 30 still allows polling for 60 seconds.
        DateTimeOffset deadline = DateTimeOffset.Now.AddSeconds(Math.Max(60, device.ExpiresInSeconds));
        int pendingCount = 0;

        while (DateTimeOffset.Now < deadline)
        {
            // The wait comes before each request, so the first poll happens one interval after the
            // call; cancelling during the wait ends the loop with the delay's cancellation
            // exception.
            await Task.Delay(TimeSpan.FromSeconds(interval), cancellationToken).ConfigureAwait(false);

            Dictionary<string, string> form = new()
            {
                ["client_id"] = ClientId,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = device.DeviceCodeValue,
            };
            using var content = new FormUrlEncodedContent(form);
            // The status code is not examined here; pending and slow-down replies are error
            // responses too, so the outcome is decided from the JSON fields alone.
            using var response = await Http.PostAsync(TokenUrl, content, cancellationToken).ConfigureAwait(false);
            string body = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
            using JsonDocument document = TryParse(body) ?? throw new MicrosoftAuthException("微软授权响应不是合法 JSON，请稍后重试。");
            JsonElement root = document.RootElement;

            string? accessToken = GetString(root, "access_token");
            // Success is recognised only by a non-blank access_token, whatever other fields are
            // present.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                return new MicrosoftToken(accessToken, GetString(root, "refresh_token"), GetInt(root, "expires_in", 3600));
            }

            // A reply with neither a token nor an error code ends up in the default case with an
            // empty code.
            string error = GetString(root, "error") ?? string.Empty;
            switch (error)
            {
                case "authorization_pending":
                    pendingCount++;
                    // Every sixth pending reply shows the longer reminder; at a 5-second interval
                    // that is about every 30 seconds.
                    status?.Report(pendingCount % 6 == 0 ? "还在等你完成授权…（浏览器里输入代码并点「继续」）" : "等待微软授权中…");
                    break;
                case "slow_down":
                    // Each slow_down adds 5 seconds up to a cap of 15, so 5 becomes 10, then 15,
                    // then stays 15.
                    interval = Math.Min(15, interval + 5);
                    status?.Report("授权服务器要求放慢轮询，继续等待…");
                    break;
                case "authorization_declined":
                    throw new MicrosoftAuthException("你在微软页面上拒绝了本次授权。");
                case "expired_token":
                    throw new MicrosoftAuthException("设备代码已过期，请点「重新获取代码」再试。");
                default:
                    throw new MicrosoftAuthException("微软授权失败：" + (GetString(root, "error_description") ?? error));
            }
        }

        // Reached only when the local deadline passes with no token and no terminal error.
        throw new MicrosoftAuthException("等待授权超时（设备代码已过期），请重新获取代码。");
    }

    /// <summary>用之前保存的 refresh_token 续期。</summary>
    public static async Task<MicrosoftToken> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["scope"] = Scope,
        });
        using var response = await Http.PostAsync(TokenUrl, content, cancellationToken).ConfigureAwait(false);
        string body = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new MicrosoftAuthException("微软登录已过期，请重新登录：" + ExtractOAuthError(body));
        }
        using JsonDocument document = TryParse(body) ?? throw new MicrosoftAuthException("微软续期响应不是合法 JSON，请重新登录。");
        JsonElement root = document.RootElement;
        string? accessToken = GetString(root, "access_token");
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new MicrosoftAuthException("微软没有返回新的 access_token，请重新登录。");
        }
        // When the reply carries no new refresh_token, the one passed in is kept so the next
        // refresh still has a token to send.
        return new MicrosoftToken(accessToken, GetString(root, "refresh_token") ?? refreshToken, GetInt(root, "expires_in", 3600));
    }

    /// <summary>用微软访问令牌换取 Xbox 令牌、XSTS 令牌和 Minecraft 账号，并读取正版档案。</summary>
    public static async Task<AccountProfile> CompleteAsync(MicrosoftToken token, CancellationToken cancellationToken = default)
    {
        using JsonDocument xbl = await PostJsonAsync(XblUrl, new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + token.AccessToken },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT",
        }, cancellationToken).ConfigureAwait(false);

        // The user hash from DisplayClaims is needed later to build the Minecraft identity token,
        // so both values must be present.
        string? xblToken = GetString(xbl.RootElement, "Token");
        string? userHash = FirstDisplayClaim(xbl.RootElement, "uhs");
        if (string.IsNullOrWhiteSpace(xblToken) || string.IsNullOrWhiteSpace(userHash))
        {
            throw new MicrosoftAuthException("Xbox Live 认证失败：微软返回的内容不完整。");
        }

        // Only HttpRequestException is translated in the catch below; a MicrosoftAuthException
        // from PostJsonAsync or from the Token check passes through with its own message.
        string xstsToken;
        try
        {
            using JsonDocument xsts = await PostJsonAsync(XstsUrl, new
            {
                Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xblToken } },
                RelyingParty = "rp://api.minecraftservices.com/",
                TokenType = "JWT",
            }, cancellationToken).ConfigureAwait(false);
            xstsToken = GetString(xsts.RootElement, "Token") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(xstsToken))
            {
                throw new MicrosoftAuthException("XSTS 授权失败：" + DescribeXstsError(xsts.RootElement));
            }
        }
        catch (HttpRequestException)
        {
            throw new MicrosoftAuthException("XSTS 授权失败：连不上 Xbox 服务。请检查网络（部分网络需要代理）后重试。");
        }

        // The identity token is "XBL3.0 x=" followed by the user hash, a semicolon and the XSTS
        // token.
        using var mcResponse = await Http.PostAsync(McLoginUrl, JsonContent(new { identityToken = $"XBL3.0 x={userHash};{xstsToken}" }), cancellationToken).ConfigureAwait(false);
        string mcBody = await NetCompat.ReadAsStringAsync(mcResponse.Content, cancellationToken).ConfigureAwait(false);
        using JsonDocument? mcDocument = TryParse(mcBody);
        string? mcAccess = mcDocument == null ? null : GetString(mcDocument.RootElement, "access_token");
        if (!mcResponse.IsSuccessStatusCode || string.IsNullOrWhiteSpace(mcAccess))
        {
            // The detail prefers errorMessage, then error, then up to the first 200 characters of
            // the raw body.
            string detail = (mcDocument != null ? GetString(mcDocument.RootElement, "errorMessage") ?? GetString(mcDocument.RootElement, "error") : null) ?? Shorten(mcBody);
            // This one server message gets its own explanation; the match ignores case.
            if (NetCompat.Contains(detail, "Invalid app registration", StringComparison.OrdinalIgnoreCase))
            {
                throw new MicrosoftAuthException(
                    "微软账号本身已验证通过，但本启动器的应用仍在 Mojang 的 Java 版允许清单审核中（403 Invalid app registration）。"
                    + "审核通过前无法完成正版登录，请先用外置登录或统一通行证。");
            }

            throw new MicrosoftAuthException($"Minecraft 登录失败（HTTP {(int)mcResponse.StatusCode}）：{detail}");
        }

        // The profile is read with the Minecraft access token as a Bearer credential, not the
        // Microsoft token.
        using var request = new HttpRequestMessage(HttpMethod.Get, McProfileUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcAccess);
        using var profileResponse = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        using JsonDocument? profileDocument = TryParse(await NetCompat.ReadAsStringAsync(profileResponse.Content, cancellationToken).ConfigureAwait(false));
        string? name = profileDocument == null ? null : GetString(profileDocument.RootElement, "name");
        string? uuid = profileDocument == null ? null : GetString(profileDocument.RootElement, "id");
        // A failed status, a non-JSON body, or a missing name or id all produce the same message
        // about Java Edition ownership.
        if (!profileResponse.IsSuccessStatusCode || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(uuid))
        {
            throw new MicrosoftAuthException("读取正版档案失败：这个微软账号可能还没有购买 Minecraft Java 版。");
        }

        // The stored expiry is taken from the Microsoft token lifetime counted from now and
        // floored at 60 seconds; for example, 3600 gives one hour from now.
        return new AccountProfile
        {
            Kind = AccountKind.微软,
            Name = name,
            Uuid = uuid,
            AccessToken = mcAccess,
            ClientToken = string.Empty,
            MicrosoftRefreshToken = token.RefreshToken,
            MicrosoftExpiresAt = DateTimeOffset.Now.AddSeconds(Math.Max(60, token.ExpiresInSeconds)),
        };
    }

    // ---------- 内部辅助 ----------

    private static async Task<JsonDocument> PostJsonAsync(string url, object body, CancellationToken cancellationToken)
    {
        // Posts the object as JSON, throws with the status code and a shortened body on any
        // non-success reply, and otherwise returns a parsed document that the caller must dispose.
        using var response = await Http.PostAsync(url, JsonContent(body), cancellationToken).ConfigureAwait(false);
        string text = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new MicrosoftAuthException($"认证失败（HTTP {(int)response.StatusCode}）：{Shorten(text)}");
        }
        return TryParse(text) ?? throw new MicrosoftAuthException("认证失败：返回内容不是合法 JSON：" + Shorten(text));
    }

    private static StringContent JsonContent(object body)
    {
        // Serialized with default options, which keep the anonymous types' property names exactly
        // as written, such as Properties and RelyingParty.
        return new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    }

    /// <summary>Xbox/XSTS 的 DisplayClaims 分散在 xui 数组的不同元素里，逐个取值。</summary>
    private static string? FirstDisplayClaim(JsonElement root, string name)
    {
        // Returns null when DisplayClaims or xui is absent or xui is not an array.
        if (!root.TryGetProperty("DisplayClaims", out JsonElement claims)
            || !claims.TryGetProperty("xui", out JsonElement xui)
            || xui.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // The first array element holding a non-blank string for the name wins; later elements are
        // ignored.
        foreach (JsonElement item in xui.EnumerateArray())
        {
            string? value = GetString(item, name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>解释 XSTS 授权失败的 XErr 原因码（2148916233 等是微软固定的错误码）。</summary>
    private static string DescribeXstsError(JsonElement root)
    {
        // A missing or non-integer XErr becomes 0, which maps to the unknown-error text.
        long code = root.TryGetProperty("XErr", out JsonElement xerr) && xerr.TryGetInt64(out long value) ? value : 0;
        return code switch
        {
            2148916233L => "这个微软账号还没有 Xbox 档案，请先用同一账号登录 https://www.xbox.com/ 创建档案。",
            2148916235L => "这个账号所在地区不支持 Xbox Live。",
            2148916238L => "未成年账号需要在家庭组里获得批准。",
            _ => code == 0 ? "未知错误。" : $"XErr={code}。",
        };
    }

    /// <summary>微软 OAuth 错误返回里有可读的 error_description，优先展示它。</summary>
    private static string ExtractOAuthError(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // The error_description is used first, then error, then the raw body; line breaks
            // become spaces so the message stays on one line.
            string? description = GetString(document.RootElement, "error_description") ?? GetString(document.RootElement, "error");
            return (description ?? body).Replace("\r", " ").Replace("\n", " ").Trim();
        }
        catch (JsonException)
        {
            // Only a body that is not valid JSON is truncated; text taken from valid JSON is
            // returned at full length.
            return Shorten(body);
        }
    }

    private static JsonDocument? TryParse(string text)
    {
        // Returns null instead of throwing, so each caller can raise its own message for a
        // malformed body.
        try { return JsonDocument.Parse(text); }
        catch (JsonException) { return null; }
    }

    private static string Shorten(string text)
    {
        // A blank body becomes a placeholder; longer text is cut to 200 characters plus an
        // ellipsis, so a 350-character body becomes 201 characters.
        return string.IsNullOrWhiteSpace(text) ? "（响应为空）" : (text.Length > 200 ? text.Substring(0, 200) + "…" : text);
    }

    private static string? GetString(JsonElement root, string name)
    {
        // Only string values count; a number, null or nested object under that name yields null.
        return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static int GetInt(JsonElement root, string name, int fallback)
    {
        // Only JSON numbers that fit in an int are used; a quoted "900" or a value beyond the int
        // range gives the fallback.
        return root.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int result) ? result : fallback;
    }

    /// <summary>设备代码流返回的授权信息。</summary>
    public sealed record DeviceCode(string DeviceCodeValue, string UserCode, string VerificationUri, int ExpiresInSeconds, int IntervalSeconds);

    /// <summary>微软侧的访问令牌与续期令牌。</summary>
    public sealed record MicrosoftToken(string AccessToken, string RefreshToken, int ExpiresInSeconds);
}

/// <summary>正版登录/续期失败，消息文本会直接显示给用户。</summary>
public sealed class MicrosoftAuthException : Exception
{
    /// <summary>
    /// The message is handed to the base unchanged, since it is shown to the user as written.
    /// </summary>
    public MicrosoftAuthException(string message)
        : base(message)
    {
    }
}
