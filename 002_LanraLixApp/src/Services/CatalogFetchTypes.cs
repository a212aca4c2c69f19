/*
 * Plain data records for catalog fetches: a sampled server status, a generic three-way fetch
 * outcome, and a set of entry changes between two revisions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using LanraLix.Core.Models;

namespace LanraLix.App.Services;

public sealed record CatalogStatusDto(
    string Id,
    bool Online,
    string? Level,
    int? PlayersOnline,
    int? PlayersMax,
    string? VersionText,
    DateTimeOffset SampledAt,
    string? Motd);

/// <summary>
/// The factories produce three exclusive states: Ok carries a value, Unchanged sets NotModified
/// with a null value, and Error sets Failed with a null value.
/// </summary>
public sealed record FetchResult<T>(bool Failed, bool NotModified, T? Value) where T : class
{
    public static FetchResult<T> Ok(T value) => new(false, false, value);

    public static FetchResult<T> Unchanged() => new(false, true, null);

    public static FetchResult<T> Error() => new(true, false, null);
}

public sealed record CatalogChangesDto(
    int FromRevision,
    int ToRevision,
    bool Truncated,
    IReadOnlyList<ServerEntry> Upserts,
    IReadOnlyList<string> Removals);
