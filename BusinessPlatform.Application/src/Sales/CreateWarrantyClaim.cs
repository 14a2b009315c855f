/*
 * Positional record whose only required value is Fault, while all identifiers, dates, Notes and
 * ClientRef default to null, so callers pass just what they know.
 */
namespace BusinessPlatform.Application.Sales;

public sealed record CreateWarrantyClaim(
    string Fault,
    Guid? WarrantyRecordId = default,
    string? Serial = default,
    Guid? PartyId = default,
    Guid? ProductId = default,
    Guid? VariantId = default,
    DateOnly? ReceivedOn = default,
    DateOnly? ExpectedOn = default,
    Guid? VendorPartyId = default,
    string? Notes = default,
    Guid? ClientRef = default);
