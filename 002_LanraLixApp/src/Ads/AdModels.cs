/*
 * Plain data shapes for ads. AdItem is one ad for a slot. AdCache pairs a fetch time with the
 * items fetched. HiddenAd marks a campaign as hidden until a given instant. QueuedAdEvent holds an
 * event waiting to be reported, with nonce and sign fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanraLix.App.Ads;

/// <summary>广告素材。</summary>
public sealed class AdItem
{
    /// <summary>
    /// String properties default to empty rather than null, so readers can use them without null
    /// checks unless a null is assigned.
    /// </summary>
    public string AdId { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string Slot { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? IconUrl { get; set; }
    public string? TargetUrl { get; set; }
    public string? ServerIp { get; set; }
    public int? ServerPort { get; set; }
    /// <summary>
    /// Defaults to an empty array, so an item with no tags still enumerates safely.
    /// </summary>
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
    public long CampaignId { get; set; }

    /// <summary>始终为广告。</summary>
    [JsonIgnore]
    public bool IsAd => true;
}

/// <summary>广告缓存。</summary>
public sealed class AdCache
{
    public DateTimeOffset FetchedAt { get; set; }
    public List<AdItem> Items { get; set; } = new();
}

/// <summary>隐藏的广告条目。</summary>
public sealed class HiddenAd
{
    public long CampaignId { get; set; }
    public DateTimeOffset Until { get; set; }
}

/// <summary>事件队列中待上报的事件。</summary>
public sealed class QueuedAdEvent
{
    /// <summary>
    /// AdId and SessionId have no default and are null until assigned, unlike the other string
    /// fields here.
    /// </summary>
    public string AdId { get; set; }
    public long CampaignId { get; set; }
    public string Slot { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string SessionId { get; set; }
    public long Timestamp { get; set; }
    public string Nonce { get; set; } = string.Empty;
    public string Sign { get; set; } = string.Empty;
}
