using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

// =====================================================================
//  Platform income
// =====================================================================
//  Read-only reporting DTOs.
// =====================================================================

/// <summary>
/// Platform income report over a window of months.
/// Money fields ride in verbatim with the currency code.
/// </summary>
public sealed record PlatformIncomeReportDto(
    string             CurrencyCode,
    int                Months,
    DateTimeOffset     GeneratedAtUtc,
    IncomeTotalsDto    Window,
    IncomeTotalsDto    AllTime,
    decimal            CommissionPaidOut,
    decimal            CommissionOutstanding,
    IReadOnlyList<IncomeMonthDto>         Series,
    IReadOnlyList<IncomeBreakdownRowDto>  ByPlan,
    IReadOnlyList<IncomeBreakdownRowDto>  ByMethod);

// =====================================================================
//  Business demographics
// =====================================================================

/// <summary>Business count by the platform's <see cref="BusinessType"/> taxonomy.</summary>
public sealed record BusinessTypeCountDto(BusinessType Type, int Count);

/// <summary>
/// Business count by sales-value bucket, with the summed monthly sales of the bucket.
/// </summary>
public sealed record BusinessSizeCountDto(
    string  Bucket,
    int     Count,
    decimal MonthlySales);
