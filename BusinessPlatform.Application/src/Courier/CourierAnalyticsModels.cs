using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Courier;

namespace BusinessPlatform.Application.Courier;

/// <summary>Top-level courier-delivery metrics for a date range.</summary>
public sealed record FCourierSummaryDto(
    DateOnly From,
    DateOnly To,
    int      Parcels,
    int      Delivered,
    int      InTransit,
    int      Returned,
    int      Cancelled,
    int      Refunded,
    int      Unknown,
    double   DeliveryRate,   // percentage 0-100
    double   ReturnRate,     // percentage 0-100
    decimal  CodCollected,
    decimal  CodPending,
    decimal  AvgParcelValue,
    decimal  TotalFees,      // SUM(Fee) — courier cost
    int      Buyers,
    int      RepeatBuyers);

/// <summary>One day's parcel activity — feeds the line chart.</summary>
public sealed record TrendPointDto(
    DateOnly Date,
    int      Parcels,
    int      Delivered,
    int      Returned,
    decimal  CodCollected);

/// <summary>Outcome counts — feeds the donut chart.</summary>
public sealed record FunnelRowDto(
    [property: JsonConverter(typeof(JsonStringEnumConverter))] CourierOutcome Outcome,
    int Count);

/// <summary>Per-district (sender area) performance — feeds the rankings list.</summary>
public sealed record DistrictRowDto(
    string  District,
    int     Parcels,
    int     Delivered,
    double  SuccessRate,
    decimal CodCollected);
