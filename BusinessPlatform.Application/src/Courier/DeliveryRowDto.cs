using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Courier;

/// <summary>
/// One row of the Deliveries page: an invoice together with its shipment
/// and status fields.
/// </summary>
public sealed record DeliveryRowDto(
    Guid InvoiceId,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    string PartyName,
    string PartyPhone,
    string Address,
    decimal Total,
    decimal Due,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] DeliveryStage? Stage,
    Guid? ShipmentId,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider? Provider,
    string ConsignmentNo,
    string RawStatus,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierOutcome? Outcome,
    decimal CodAmount,
    decimal DeliveryCharge,
    DateTimeOffset? LastSyncedAtUtc,
    string TrackingUrl);
