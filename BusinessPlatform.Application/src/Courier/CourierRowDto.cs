/*
 * Immutable row of one courier's parcel counts, success rate, collected cash and fees.
 */
using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

/// <summary>
/// Courier is written to JSON as its enum name, not a number.
/// </summary>
public sealed record CourierRowDto(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Courier,
    int Parcels,
    int Delivered,
    double SuccessRate,
    decimal CodCollected,
    decimal Fees);
