/*
 * Holds build metadata and fixed catalog and advertiser endpoints shared by the settings and
 * session code. ClientVersion reads the running assembly's version, and SubmitIssueUrl builds a
 * prefilled GitHub issue link for submitting a server.
 */
using System;
using System.Reflection;

namespace LanraLix.App.Services
{
    /// <summary>构建元数据。</summary>
    public static class AppInfo
    {
        public static string ClientVersion =>
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>开源仓库（按钮跳转目标）。</summary>
        public const string RepositoryUrl = "https://github.com/Fenvozo/MCSL";

        /// <summary>公共目录中转 API。</summary>
        public const string CatalogEndpoint = "http://203.0.113.10/mcsl-server";

        /// <summary>客户端签名 key（服务器端需配置相同值）。</summary>
        public const string CatalogClientKey = "<catalog-client-key>";

        /// <summary>投放广告入口页。</summary>
        public const string AdvertiserEntryUrl = "http://203.0.113.10/advertiser/";

        /// <summary>生成服务器提交用的 GitHub Issue 链接（Lite 无后端时备用）。</summary>
        public static string SubmitIssueUrl()
        {
            // Each template field ends with a newline so the issue body opens with one empty field
            // per line, followed by a confirmation checkbox.
            var body = "服务器名称：\n"
                + "服务器地址（ip 或 域名，含端口）：\n"
                + "支持版本（如 1.20.x / 26.x）：\n"
                + "加载器（原版 / Forge / Fabric / NeoForge）：\n"
                + "玩法类型（生存 / 小游戏 / RPG / 建筑 / 模组服 等）：\n"
                + "一句话简介：\n"
                + "服务器官网或介绍页：\n\n"
                + "- [ ] 我确认该服务器公开可加入，且信息真实";
            // Title and body go through EscapeDataString, so spaces, newlines and Chinese text are
            // percent-encoded, for example a newline becomes %0A.
            return "https://github.com/Fenvozo/MCSL/issues/new?labels="
                + "服务器提交"
                + "&title=" + Uri.EscapeDataString("[服务器提交] ")
                + "&body=" + Uri.EscapeDataString(body);
        }
    }
}
