namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// New name/address details for a business. District, Thana and Area left null keep their stored
/// values.
/// </summary>
public sealed record UpdateBusinessProfile(
    string Name,
    string? LegalName = null,
    string? TaxRegistrationNo = null,
    string? Phone = null,
    string? Email = null,
    string? AddressLine = null,
    string? City = null,
    string? CountryCode = null,
    string? LogoUrl = null,
    string? District = null,
    string? Thana = null,
    string? Area = null);
