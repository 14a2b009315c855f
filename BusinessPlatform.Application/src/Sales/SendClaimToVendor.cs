/*
 * Positional record that requires VendorPartyId, while On and Notes default to null.
 */
namespace BusinessPlatform.Application.Sales;

public sealed record SendClaimToVendor(
    Guid VendorPartyId,
    DateOnly? On = default,
    string? Notes = default);
