using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>User-এর একটি Business সদস্যপদ — tenant switcher-এ ব্যবহৃত (১-ক)।</summary>
public sealed record BusinessSummaryDto(
    Guid Id,
    string Name,
    BusinessType Type,
    BusinessRole Role,
    string CurrencyCode,
    bool IsActive,
    string? Phone = null,
    string? Email = null,
    string? AddressLine = null,
    string? City = null,
    string? LogoUrl = null,
    string? TaxRegistrationNo = null,
    string? HiddenMenus = null,
    int Capabilities = 0);
