using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// An account's business, enriched for account management with the workspace's master-data and
/// sales activity (an operational glance — invoices are not financial instruments in a
/// businesses-only company).
/// </summary>
public sealed record AccountBusinessDto(
    Guid BusinessId,
    string Name,
    string LegalName,
    BusinessType Type,
    bool IsActive,
    bool IsOwner,
    string RoleName,
    string? Phone,
    string? Email,
    string? AddressLine,
    string? City,
    string? CountryCode,
    string? CurrencyCode,
    string? TaxRegistrationNo,
    string? LogoUrl,
    DateTimeOffset CreatedAtUtc,
    int Products,
    int Services,
    int Parties,
    int Members,
    int Employees,
    int SalesDocs,
    decimal SalesValue,
    int SalesDocs30d,
    decimal SalesValue30d,
    int PurchaseDocs,
    DateOnly? LastSaleOn);

/// <summary>
/// The system-derived portions of an account's engagement — the sales stage, recommended
/// template, daily tenant-user activity, and website interest. The admin-assigned follow-ups
/// (call outcome, dates, rep note) are stored in the companion record and merged in by the
/// API endpoint.
/// </summary>
public sealed record AccountEngagementDto(
    string Stage,
    string RecommendedTemplate,
    int DaysSinceSignup,
    int Businesses,
    int Products,
    int Parties,
    int SalesDocs,
    int SalesDocs30d,
    decimal SalesValue30d,
    DateOnly? LastSaleOn);
