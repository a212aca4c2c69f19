/*
 * Records for the catalog payloads: a manifest with revision, etag, update time and counts, and a
 * full document carrying the same revision fields plus the server entries.
 */
using System;
using System.Collections.Generic;
using LanraLix.Core.Models;

namespace LanraLix.App.Services
{
    /// <summary>公共服务器目录版本清单（record，按值相等）。</summary>
    public sealed record CatalogManifestDto(
        int Revision,
        string Etag,
        DateTimeOffset UpdatedAt,
        int ServerCount,
        int AddressCount,
        string Note);

    public sealed record CatalogDocumentDto(
        int Revision,
        string Etag,
        DateTimeOffset UpdatedAt,
        IReadOnlyList<ServerEntry> Servers);
}
