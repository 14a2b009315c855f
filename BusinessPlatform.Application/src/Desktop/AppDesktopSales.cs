/*
 * Records that carry desktop sales data: a revenue, order and device summary, plus the inputs and
 * results for verifying, rejecting and refunding an order.
 */
namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// ActivePhones and TrialPhones default to zero, so positional construction can leave them out.
/// </summary>
public sealed record DesktopSalesSummaryDto(
    decimal RevenueTotal,
    decimal RevenueThisMonth,
    string CurrencyCode,
    int PaidCount,
    int FreeCount,
    int OfferCount,
    int PendingCount,
    int ActiveComputers,
    int TrialComputers,
    int ActivePhones = 0,
    int TrialPhones = 0);

/// <summary>
/// Every parameter defaults to null, so an empty constructor call is valid.
/// </summary>
public sealed record VerifyDesktopOrderInput(
    string? PlanCode = null,
    int? MaxDevices = null,
    int? MaxMobileDevices = null);

public sealed record VerifiedDesktopOrderDto(
    DesktopPaymentDto Payment,
    string LicenseKey,
    DesktopLicenseDto License);

public sealed record RejectDesktopOrderInput(string Reason);

public sealed record RefundDesktopOrderInput(decimal? Amount, string Reason);

public sealed record RefundedDesktopOrderDto(
    DesktopPaymentDto Refund,
    DesktopPaymentDto Original,
    DesktopLicenseDto License);
