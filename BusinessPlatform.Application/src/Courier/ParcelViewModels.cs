using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

/// <summary>
/// query for the delivery record list/export. paginated.
/// </summary>
public sealed record ParcelQuery(
    int Page = 1,
    int PageSize = 25,
    string? Search = null,
    string? Courier = null,
    string? Outcome = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string? Filter = null,
    string? District = null);

/// <summary>
/// one delivery record.
/// </summary>
public sealed record ParcelDto(
    Guid Id,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierProvider Courier,
    string ConsignmentNo,
    string? TrackingCode,
    string? InvoiceNo,
    string? RecipientName,
    string PhoneRaw,
    string PhoneNormalized,
    bool PhoneValid,
    string? Address,
    string? District,
    string? RawStatus,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierOutcome Outcome,
    decimal CodAmount,
    decimal DeliveryCharge,
    decimal CodCharge,
    DateTimeOffset? OrderedAt,
    DateTimeOffset? DeliveredAt,
    string? Note,
    Guid? ImportBatchId);

/// <summary>
/// row-coverage span of the f-courier slice: first and last day and the parcel count.
/// </summary>
public sealed record FCourierBookSpanDto(
    DateOnly? FirstDay,
    DateOnly? LastDay,
    int Parcels);
