using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Public;

/// <summary>Safe projection of a shop for the public lookup/verify pages — no secrets, no internals.</summary>
public sealed record PublicShopDto(
    string Slug, string Name, string? LogoUrl, string? Phone, string? AddressLine, string? City,
    bool DueCheck, bool WarrantyCheck, bool Store, bool StoreOrdering, string? StoreHeadline, string? BrandColor,
    string? HeroImageUrl = null, string? HeroTitle = null, string? ThemeFont = null, string? CardStyle = null,
    string? District = null, string? Thana = null, string? Area = null);

/// <summary>One invoice line as shown publicly — NO cost price, NO shop-internal notes.</summary>
public sealed record PublicInvoiceLineDto(
    string ProductName, decimal Qty, string UnitSymbol, decimal Rate, decimal DiscountAmount, decimal TaxRate,
    WarrantyUnit WarrantyUnit, int WarrantyDuration, DateOnly? WarrantyEndDate);
