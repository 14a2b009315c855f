using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

/// <summary>Input for dispatching a parcel to a courier.</summary>
public sealed record DispatchParcelInput(
    Guid SalesInvoiceId,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Provider,
    string RecipientName,
    string RecipientPhone,
    string RecipientAddress,
    decimal CodAmount,
    string? Note = null,
    string? ItemDescription = null,
    decimal WeightKg = 0.5m,
    int? RedxAreaId = null,
    string? RedxAreaName = null,
    int DeliveryType = 0);

/// <summary>Read model of a shipment.</summary>
public sealed record ShipmentDto(
    Guid Id,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Provider,
    string? ConsignmentNo,
    string? TrackingCode,
    string? RawStatus,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierOutcome Outcome,
    decimal CodAmount,
    decimal DeliveryCharge,
    DateTimeOffset? OrderedAt,
    DateTimeOffset? LastSyncedAtUtc,
    string? TrackingUrl);

/// <summary>
/// Result of a fraud check for a recipient phone number.
/// </summary>
public sealed record FraudCheckDto(
    string Phone,
    int OwnTotal,
    int OwnDelivered,
    int OwnReturned,
    int? NetworkDeliveryRatio,
    int? NetworkReports,
    IReadOnlyList<CourierScoreDto> Couriers,
    string Risk);
