using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Courier;

/// <summary>
/// F-Commerce delivery analytics over the imported courier merchant history: the
/// shared date-range filter, every fixed rollup the tabs read, the parcel and buyer
/// ledgers, and the derived views.
/// </summary>
public interface IFCommerceAnalyticsService
{
    /// <summary>The imported data's first and last book dates — the report's default range.</summary>
    Task<FCourierBookSpanDto> BookSpanAsync(CancellationToken ct);

    /// <summary>Headline KPIs for <paramref name="from"/>..<paramref name="to"/>, inclusive.</summary>
    Task<FCourierSummaryDto> SummaryAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>One row per day in the range.</summary>
    Task<IReadOnlyList<TrendPointDto>> TrendAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>The shipment-status funnel for the range.</summary>
    Task<IReadOnlyList<FunnelRowDto>> FunnelAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// Uses the same inclusive from..to range as the other rollups, so the tabs agree.
    /// </summary>
    Task<IReadOnlyList<DistrictRowDto>> DistrictsAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// The per-courier split covers the same inclusive range as the summary.
    /// </summary>
    Task<IReadOnlyList<CourierRowDto>> CouriersAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// Parcels and buyers share one query shape, so one filter feeds both ledgers.
    /// </summary>
    Task<PagedResult<ParcelDto>> ParcelsAsync(ParcelQuery query, CancellationToken ct);

    /// <summary>
    /// Buyers are derived from the imported parcels, not from customers.
    /// </summary>
    Task<PagedResult<BuyerDto>> BuyersAsync(ParcelQuery query, CancellationToken ct);

    /// <summary>Forward projection of deliveries.</summary>
    Task<ForecastDto> ForecastAsync(CancellationToken ct);

    /// <summary>
    /// Diagnostics for the range as one list.
    /// </summary>
    Task<IReadOnlyList<InsightDto>> InsightsAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>Buyers bucketed into return-behaviour cohorts.</summary>
    Task<IReadOnlyList<BuyerSegmentDto>> SegmentsAsync(CancellationToken ct);

    /// <summary>Book-day share by weekday and hour.</summary>
    Task<TimingDto> TimingAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// Convert the buyers of the given imported parcels into customers.
    /// </summary>
    Task<Result<ConvertBuyersResult>> ConvertBuyersAsync(ConvertBuyersRequest input, CancellationToken ct);
}
