/*
 * Signs a player in against a Yggdrasil-compatible skin site. LoginAsync first calls
 * ResolveApiRootAsync, which probes the given address and then the same address with
 * /api/yggdrasil appended through LooksLikeApiRootAsync, keeping the first that answers with a
 * JSON object holding "meta". It then posts the credentials to the resolved root's
 * authserver/authenticate endpoint on a shared HttpClient and builds an AccountProfile from the
 * reply. Non-success statuses go through BuildErrorMessage, which uses TryReadMessage to pull the
 * server's own text, and GetString reads absent fields as empty strings.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLix.Core.Compat;

namespace LanraLix.Core.Launcher
{
    /// <summary>
    /// 外置登录（Yggdrasil / Authlib-Injector）。
    /// 认证全走皮肤站的 HTTP 接口。
    /// 协议见 https://github.com/yushijinhun/authlib-injector/wiki/Yggdrasil-%E6%9C%8D%E5%8A%A1%E7%AB%AF%E6%8A%80%E6%9C%AF%E8%A7%84%E8%8C%83
    /// </summary>
    public static class YggdrasilAuth
    {
        /// <summary>
        /// Shared by the probes and the login, so every request carries the same User-Agent and
        /// 30-second timeout.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("LanraLixLauncher/0.1 (github.com/Fenvozo/LanraLix-Launcher)");
            return client;
        }

        /// <summary>
        /// 用账号密码登录皮肤站。
        /// <paramref name="serverUrl"/> 是皮肤站 API 根地址或站点域名，例如 https://littleskin.cn/api/yggdrasil
        /// </summary>
        public static async Task<AccountProfile> LoginAsync(
            string serverUrl,
            string username,
            string password,
            CancellationToken cancellationToken = default)
        {
            // 玩家常把结尾斜杠、空格一起带上；更糟的是只给域名（littleskin.cn）。都修一下
            // Null means neither candidate address returned metadata with "meta".
            var root = await ResolveApiRootAsync(serverUrl, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException(
                "外置登录失败：无法识别皮肤站地址「" + serverUrl + "」。\n" +
                "请填皮肤站的 API 根地址，例如 https://littleskin.cn/api/yggdrasil，或直接填域名让程序自动识别。");

            // A fresh 32-hex-digit clientToken (a GUID in "N" format, without hyphens) is made for
            // each login, and the agent is the game itself with version 1.
            var request = new
            {
                agent = new { name = "Minecraft", version = 1 },
                username,
                password,
                clientToken = Guid.NewGuid().ToString("N"),
                requestUser = true,
            };

            var json = JsonSerializer.Serialize(request);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The root never ends in "/" because ResolveApiRootAsync trims it, so plain
            // concatenation yields exactly one slash; exceptions from this POST are not caught
            // here.
            HttpResponseMessage response = await Http.PostAsync(root + "/authserver/authenticate", content, cancellationToken).ConfigureAwait(false);

            using (response)
            {
                // Read before the status check so BuildErrorMessage can quote the server's error.
                var body = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(BuildErrorMessage(response.StatusCode, body));
                }

                using var document = JsonDocument.Parse(body);
                var responseRoot = document.RootElement;

                var accessToken = GetString(responseRoot, "accessToken");
                var clientToken = GetString(responseRoot, "clientToken");

                var name = string.Empty;
                var uuid = string.Empty;
                // A missing or non-object selectedProfile leaves name empty, which fails the check
                // below.
                if (responseRoot.TryGetProperty("selectedProfile", out var profile) && profile.ValueKind == JsonValueKind.Object)
                {
                    name = GetString(profile, "name");
                    uuid = GetString(profile, "id");
                }

                // Only the access token and name are required; uuid may stay empty.
                if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(name))
                {
                    throw new InvalidOperationException("外置登录失败：皮肤站没有返回有效的账户信息（可能该账号未创建角色）。");
                }

                // ServerUrl keeps the resolved API root, not the player's raw input.
                return new AccountProfile
                {
                    Kind = AccountKind.外置,
                    Name = name,
                    Uuid = uuid,
                    AccessToken = accessToken,
                    ClientToken = clientToken,
                    ServerUrl = root,
                };
            }
        }

        /// <summary>
        /// 把玩家给的地址识别成 API 根地址（取到 /authserver/authenticate 的上一级）。
        /// 依次尝试原样、再拼 /api/yggdrasil；认出来就返回，全不对返回 null。
        /// </summary>
        public static async Task<string?> ResolveApiRootAsync(string? input, CancellationToken cancellationToken = default)
        {
            // 去空白、统一去掉结尾斜杠；没写协议就补 https
            var raw = (input ?? string.Empty).Trim().TrimEnd('/');
            // Blank input returns null without any network request.
            if (raw.Length == 0)
            {
                return null;
            }

            if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                raw = "https://" + raw;
            }

            string[] candidates =
            {
                raw,                  // 玩家填的就是 API 根
                raw + "/api/yggdrasil", // 玩家填的是站点首页
            };

            // Probed in order with one GET each, and the first match wins, so an exact API root
            // costs a single request.
            foreach (var candidate in candidates)
            {
                if (await LooksLikeApiRootAsync(candidate, cancellationToken).ConfigureAwait(false))
                {
                    return candidate;
                }
            }

            return null;
        }

        // 合格的 API 根：GET 它返回 Yggdrasil 元数据（含 meta 字段）
        private static async Task<bool> LooksLikeApiRootAsync(string url, CancellationToken cancellationToken)
        {
            // Every exception, including network errors, non-JSON bodies and cancellation, becomes
            // false, so a cancelled login ends with the unrecognized-address message rather than
            // an OperationCanceledException.
            try
            {
                using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                var body = await NetCompat.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                // Only the presence of "meta" is checked, not its type.
                return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("meta", out _);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 把皮肤站的错误码翻成人话。
        /// </summary>
        private static string BuildErrorMessage(System.Net.HttpStatusCode status, string body)
        {
            var detail = TryReadMessage(body);

            // 401 and 403 prefer the server's text, and otherwise fall back to a generic
            // wrong-credentials line.
            if (status == System.Net.HttpStatusCode.Unauthorized || status == System.Net.HttpStatusCode.Forbidden)
            {
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    return $"外置登录失败：{detail}";
                }
                return "外置登录失败：用户名或密码错误（也可能是该账号未开通外置登录）。";
            }

            // 404 ignores any detail, since the endpoint path was not found under the root.
            if (status == System.Net.HttpStatusCode.NotFound)
            {
                return "外置登录失败：皮肤站地址不正确（没找到 authserver/authenticate 接口）。";
            }

            // For example, 500 with {"message":"x"} gives "外置登录失败：x（HTTP 500）".
            if (!string.IsNullOrWhiteSpace(detail))
            {
                return $"外置登录失败：{detail}（HTTP {(int)status}）";
            }

            return $"外置登录失败：皮肤站返回 HTTP {(int)status}。";
        }

        private static string TryReadMessage(string body)
        {
            // 先看是不是 JSON
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // Fields are tried in this order and the first non-blank string wins, so
                // errorMessage beats message, which beats error.
                foreach (var property in new[] { "errorMessage", "message", "error" })
                {
                    if (root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        var text = value.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text!;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The empty string also covers non-JSON bodies and a non-object root, where
            // TryGetProperty throws and the empty catch absorbs it.
            return string.Empty;
        }

        private static string GetString(JsonElement element, string property)
        {
            // Missing or non-string values become an empty string, never null, so callers can test
            // them with IsNullOrWhiteSpace.
            return element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;
        }
    }
}
