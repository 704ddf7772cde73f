/*
 * Defines the JSON shape of an announcements payload: a versioned list of items, each carrying a
 * revision, title, body, start time, optional end time and priority.
 */
using System.Text.Json.Serialization;

namespace Calmenex.PublicApi;

/// <summary>
/// System.Text.Json rejects input missing any required member, while EndAt may be absent or null.
/// </summary>
public sealed record AnnouncementDto { [JsonPropertyName("id")] public required string Id { get; init; } [JsonPropertyName("revision")] public required long Revision { get; init; } [JsonPropertyName("title")] public required string Title { get; init; } [JsonPropertyName("body")] public required string Body { get; init; } [JsonPropertyName("startAt")] public required long StartAt { get; init; } [JsonPropertyName("endAt")] public long? EndAt { get; init; } [JsonPropertyName("priority")] public required long Priority { get; init; } }

/// <summary>
/// NextChangeAt is optional, but Version and the Items array must always be present.
/// </summary>
public sealed record AnnouncementsDto { [JsonPropertyName("version")] public required long Version { get; init; } [JsonPropertyName("nextChangeAt")] public long? NextChangeAt { get; init; } [JsonPropertyName("items")] public required AnnouncementDto[] Items { get; init; } }
