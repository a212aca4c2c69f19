/*
 * Describes one catalog server and derives its connection forms from its fields. Address and Port
 * form the primary line, and Addresses holds extra lines. EndPoint and AllAddresses combine them,
 * and the JsonIgnore properties are computed on read and never serialized. ClientDownload lists
 * links for servers that need their own client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace LanraLix.Core.Models;

/// <summary>
/// 服务器目录里的一个服务器（目录 JSON 按 Web 默认规则读写）。
/// </summary>
public sealed class ServerEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// EndPoint treats 25565 as the default and leaves it out; any other port is appended as
    /// host:port.
    /// </summary>
    public int Port { get; set; } = 25565;
    public string Version { get; set; } = string.Empty;
    public string? VersionRange { get; set; }
    public string Loader { get; set; } = "原版";
    /// <summary>"国内" 或其他地区。</summary>
    public string Region { get; set; } = "国内";
    /// <summary>
    /// Collections default to empty arrays, so code can enumerate them without null checks when the
    /// JSON omits them.
    /// </summary>
    public IReadOnlyList<string> Categories { get; set; } = Array.Empty<string>();
    public bool IsBuiltIn { get; set; }
    public string? LongDescription { get; set; }
    /// <summary>登录方式：正版、离线或外置登录。</summary>
    public string? LoginMode { get; set; }
    public string? ServerType { get; set; }
    public string? QqGroup { get; set; }
    public string? OfficialSite { get; set; }
    public bool RequiresCustomClient { get; set; }
    public IReadOnlyList<ClientDownload> ClientDownloads { get; set; } = Array.Empty<ClientDownload>();
    /// <summary>主地址以外的其他线路。</summary>
    public IReadOnlyList<ServerAddress> Addresses { get; set; } = Array.Empty<ServerAddress>();
    public string? SourceName { get; set; }

    /// <summary>
    /// A whitespace-only Address counts as no address. In that case AllAddresses yields only the
    /// extra lines, and extra lines with a blank Host are always dropped. When an address is
    /// present, the primary line comes first under the label 默认.
    /// </summary>
    [JsonIgnore]
    public bool HasAddress => !string.IsNullOrWhiteSpace(Address);

    /// <summary>"host"（默认端口）或 "host:port"。</summary>
    [JsonIgnore]
    public string EndPoint => Port == 25565 ? Address : $"{Address}:{Port}";

    /// <summary>主地址在前，其他线路随后。</summary>
    [JsonIgnore]
    public IEnumerable<ServerAddress> AllAddresses =>
        (HasAddress ? new[] { new ServerAddress("默认", Address, Port) } : Enumerable.Empty<ServerAddress>())
            .Concat(Addresses.Where(a => !string.IsNullOrWhiteSpace(a.Host)));
}

/// <summary>服务器的一条入口线路。</summary>
public sealed record ServerAddress(string Label, string Host, int Port = 25565);

/// <summary>专属客户端的一条下载链接。</summary>
public sealed record ClientDownload
{
    public string Label { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string? ExtractCode { get; init; }
    public string? Note { get; init; }
}
