/*
 * Immutable records carry data into and out of a game launch: an account profile, the launch
 * request that embeds it, and the outcome reported back. Members are init-only, so callers build
 * them with object initializers. Required members must be set there, and omitted members take the
 * defaults declared here.
 */
using System;
using System.Collections.Generic;

namespace LanraLix.Core.Launcher;

public sealed record AccountProfile
{
    public required AccountKind Kind { get; init; }

    public required string Name { get; init; }

    public string Uuid { get; init; } = string.Empty;

    public string AccessToken { get; init; } = string.Empty;

    public string ClientToken { get; init; } = string.Empty;

    public string ServerUrl { get; init; } = string.Empty;

    public string UnifiedPassServerId { get; init; } = string.Empty;

    public string MicrosoftRefreshToken { get; init; } = string.Empty;

    public DateTimeOffset? MicrosoftExpiresAt { get; init; }

    /// <summary>
    /// Unless the initializer sets it, this is the local time at which the record is constructed.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Appends a kind label to Name, and external accounts also show ServerUrl; for example, an
    /// offline account named Steve gives Steve（离线）, and a Kind outside the four listed gives the
    /// bare Name.
    /// </summary>
    public string DisplayText => Kind switch
    {
        AccountKind.离线 => $"{Name}（离线）",
        AccountKind.微软 => $"{Name}（微软正版）",
        AccountKind.外置 => $"{Name}（外置 · {ServerUrl}）",
        AccountKind.统一通行证 => $"{Name}（统一通行证）",
        _ => Name
    };
}

public sealed record GameLaunchRequest
{
    public required string GameRoot { get; init; }

    public required string VersionId { get; init; }

    public required string JavaPath { get; init; }

    public required AccountProfile Account { get; init; }

    public int MaxMemoryMb { get; init; } = 4096;

    public int MinMemoryMb { get; init; } = 512;

    public int WindowWidth { get; init; } = 854;

    public int WindowHeight { get; init; } = 480;

    public bool IsFullScreen { get; init; }

    public bool IsVersionIsolation { get; init; } = true;

    public string ServerAddress { get; init; } = string.Empty;
}

public sealed record GameLaunchOutcome
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int? ProcessId { get; init; }

    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();

    public System.Diagnostics.Process? Process { get; init; }
}
