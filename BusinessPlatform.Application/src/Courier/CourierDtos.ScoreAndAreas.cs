/*
 * Immutable response records for courier account scores and area lookups; the score record's
 * provider is written to JSON as its enum name, not a number.
 */
using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

/// <summary>Aggregate delivery counters for the logged-in user's account.</summary>
public sealed record CourierScoreDto(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Provider,
    int? Total,
    int? Delivered,
    int? DeliveryRatio,
    string? Rating,
    int? Reports,
    string? Error);

/// <summary>
/// Positional record: its Id, Name and District are both constructor parameters and serialized
/// properties.
/// </summary>
public sealed record RedxAreaDto(int Id, string Name, string District);
