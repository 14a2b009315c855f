using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// A business the current user can act in, plus metadata so the frontend can render a switcher.
/// </summary>
public sealed record BusinessProfileDto(
    Guid Id,
    string Name,
    string? LegalName,
    BusinessType Type,
    string CurrencyCode,
    bool IsActive,
    bool IsOwner,
    string? TaxRegistrationNo,
    string? Phone,
    string? Email,
    string? AddressLine,
    string? City,
    string CountryCode,
    string? LogoUrl,
    string? District = null,
    string? Thana = null,
    string? Area = null);
