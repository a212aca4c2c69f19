/*
 * Signs a player in through a unified-pass server, a Yggdrasil-style authenticate endpoint
 * addressed by a server ID placed under a site root. LoginAsync checks its inputs, builds the URL
 * with BuildAuthenticateUrl and NormalizeBaseUrl, and posts the JSON from BuildRequestBody on one
 * shared HttpClient. A non-success status goes to TranslateError, and a success goes to
 * ParseResponse, which produces the AccountProfile. Blank input, the caught network errors,
 * rejected logins and incomplete replies are raised as InvalidOperationException with a message
 * meant for the player.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher
{
    /// <summary>
    /// 统一通行证方式的登录。
    /// 与 <see cref="YggdrasilAuth"/> 的差别很小：端点是 {站点根}/{服务器ID}/authserver/authenticate。
    /// </summary>
    public static class UnifiedPassAuth
    {
        /// <summary>默认的统一通行证站点根；服务器 ID 拼在其后作为子路径。</summary>
        public const string DefaultBaseUrl = "https://auth.mc-user.com:233/";

        /// <summary>
        /// One client serves every login, so connections are reused; its 30-second timeout surfaces
        /// as TaskCanceledException, which the catch below turns into the unreachable-server
        /// message.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>用 <paramref name="serverId"/> 指向的通行证服完成一次 Yggdrasil 登录。</summary>
        /// <exception cref="InvalidOperationException">
        /// 服务器 ID 留空、账号密码留空、通行证不可达、登录被拒 ——
        /// 消息都是给玩家看的，能分辨是哪一种失败。
        /// </exception>
        public static async Task<AccountProfile> LoginAsync(
            string? baseUrl, string serverId, string username, string password,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(serverId))
            {
                throw new InvalidOperationException("请填写服务器 ID（32 位，由服主提供）。");
            }

            // The password is checked with IsNullOrEmpty, not IsNullOrWhiteSpace, so a password
            // made only of spaces is still sent.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("请填写用户名与密码。");
            }

            var url = BuildAuthenticateUrl(baseUrl, serverId);
            using var content = new StringContent(BuildRequestBody(username, password), Encoding.UTF8, "application/json");

            // Declared outside the try so the catch can dispose a response that arrived before
            // reading its body failed; on success the using block below takes ownership.
            HttpResponseMessage? response = null;
            string body;
            try
            {
                response = await Http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
                body = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                response?.Dispose();
                throw new InvalidOperationException(
                    $"连不上统一通行证服务器（{url}）：{ex.Message}", ex);
            }

            // Reached only when both awaits completed, so response is non-null here.
            using (response)
            {
                // The body was read before this status check so TranslateError can use the
                // server's own error text.
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(TranslateError(response.StatusCode, body));
                }

                return ParseResponse(body, serverId);
            }
        }

        /// <summary>
        /// 拼出请求地址。<paramref name="serverId"/> 里若混进空白 —— 裁掉；
        /// 不做任何别的（不转小写、不补字段），留给服务器判断。
        /// </summary>
        internal static string BuildAuthenticateUrl(string? baseUrl, string serverId)
        {
            // A null or blank baseUrl resolves to DefaultBaseUrl with a trailing slash.
            var root = new Uri(NormalizeBaseUrl(baseUrl));
            // Trim removes only outer whitespace; EscapeDataString keeps any inner space, slash or
            // question mark inside one path segment, so " ab cd " becomes
            // "ab%20cd/authserver/authenticate" relative to the root.
            return new Uri(root, Uri.EscapeDataString(serverId.Trim()) + "/authserver/authenticate").ToString();
        }

        /// <summary>统一站点根要以 <c>/</c> 结尾才能当相对路径的底（<c>new Uri(root, "id/authserver/...")</c>）。</summary>
        internal static string NormalizeBaseUrl(string? baseUrl)
        {
            var value = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl!.Trim();
            if (!value.Contains("://"))
            {
                value = "https://" + value;
            }

            return NetCompat.EndsWith(value, '/') ? value : value + "/";
        }

        /// <summary>请求体与正版验证一样。</summary>
        internal static string BuildRequestBody(string username, string password)
        {
            // Anonymous-type property names serialize as written, giving the camelCase field
            // names; clientToken is written as JSON null, and the agent names this launcher with
            // its version rather than the game.
            var request = new
            {
                agent = new { name = "LanraLix", version = GameArgumentsBuilder.DefaultLauncherVersion },
                username,
                password,
                clientToken = (string?)null,
                requestUser = true,
            };
            return JsonSerializer.Serialize(request);
        }

        /// <summary>响应里必须带着 <c>selectedProfile</c> —— 没返回就报错。</summary>
        internal static AccountProfile ParseResponse(string json, string serverId)
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // A reply without a selectedProfile object fails here, before any token is read, and
            // the first 200 characters of it are quoted.
            if (!root.TryGetProperty("selectedProfile", out var selected) ||
                selected.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException(
                    "通行证服务器没有返回角色信息：" + Summarize(json));
            }

            // A missing id or name becomes null and falls into the incomplete-profile error below.
            var id = selected.TryGetProperty("id", out var uuid) ? uuid.GetString() : null;
            var name = selected.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException(
                    "通行证返回的角色信息不完整：" + Summarize(json));
            }

            // Tokens default to empty strings when absent; the stored server ID is trimmed the
            // same way as in the URL.
            return new AccountProfile
            {
                Kind = AccountKind.统一通行证,
                Name = name!,
                Uuid = id!,
                AccessToken = root.TryGetProperty("accessToken", out var token) ? token.GetString() ?? string.Empty : string.Empty,
                ClientToken = root.TryGetProperty("clientToken", out var client) ? client.GetString() ?? string.Empty : string.Empty,
                UnifiedPassServerId = serverId.Trim(),
            };
        }

        /// <summary>
        /// 把通行证服务器的错误翻成一句玩家听得懂的话。
        /// 响应体多是 <c>{"errorMessage":"..."}</c>，有就优先用它，没有再按状态码兜。
        /// </summary>
        internal static string TranslateError(HttpStatusCode status, string body)
        {
            // Both stay null when the body is empty, not JSON, or not an object.
            string? reason = null; string? code = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    reason = doc.RootElement.TryGetProperty("errorMessage", out var m) ? m.GetString() : null;
                    code = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
                }
            }
            catch (JsonException)
            {
                // 不是 JSON 就当没有结构化错误，走下面的默认文案
            }

            // A server-supplied errorMessage wins; the status only adds a hint for 403 and 404.
            if (!string.IsNullOrWhiteSpace(reason))
            {
                return status switch
                {
                    HttpStatusCode.Forbidden => $"登录失败：{reason}（账号或密码不对，也可能是该账号不属于这个服务器 ID）",
                    HttpStatusCode.NotFound => $"登录失败：{reason}（服务器 ID 可能不对）",
                    _ => $"登录失败：{reason}",
                };
            }

            // Without errorMessage, the error code appears only for 403; for example, 404 gives
            // the wrong-ID line with "HTTP 404", and 401 falls to the generic HTTP line.
            return status switch
            {
                HttpStatusCode.Forbidden => "登录失败：账号或密码错误" + (code == null ? string.Empty : $"（{code}）"),
                HttpStatusCode.NotFound => $"登录失败：服务器 ID 不存在或站点地址不对（HTTP {(int)status}）",
                _ => $"登录失败：通行证服务器返回 HTTP {(int)status}",
            };
        }

        /// <summary>
        /// Caps raw JSON quoted in error messages at 200 characters plus an ellipsis.
        /// </summary>
        private static string Summarize(string json) =>
            json.Length <= 200 ? json : json.Substring(0, 200) + "…";
    }
}
