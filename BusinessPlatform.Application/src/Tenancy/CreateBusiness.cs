using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// Input for creating a business under the caller's own account. Money-adjacent fields (currency,
/// fiscal-year start, default tax) default to Bangladesh-appropriate values.
/// </summary>
public sealed record CreateBusiness(
    string Name,
    BusinessType Type,
    string? LegalName = null,
    string CurrencyCode = "BDT",
    decimal DefaultTaxRate = 15m,
    int FiscalYearStartMonth = 7,
    string? District = null,
    string? Thana = null,
    string? Area = null,
    string? Phone = null);
