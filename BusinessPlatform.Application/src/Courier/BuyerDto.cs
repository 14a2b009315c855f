/*
 * Immutable value carrying one buyer's contact details and order statistics.
 */
namespace BusinessPlatform.Application.Courier;

/// <summary>
/// Name, district, address and both order times may be null.
/// </summary>
public sealed record BuyerDto(
    string Phone,
    string? Name,
    string? District,
    string? Address,
    bool PhoneValid,
    int Parcels,
    int Delivered,
    double SuccessRate,
    decimal LifetimeCod,
    DateTimeOffset? FirstOrderAt,
    DateTimeOffset? LastOrderAt);
