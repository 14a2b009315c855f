/*
 * Positional record with every value optional: the Guids, Serial and On default to null, and
 * AllowOutOfWarranty defaults to false.
 */
namespace BusinessPlatform.Application.Sales;

public sealed record ReplaceClaimFromStock(
    Guid? WarehouseId = default,
    Guid? ProductId = default,
    Guid? VariantId = default,
    string? Serial = default,
    DateOnly? On = default,
    Guid? ClientRef = default,
    bool AllowOutOfWarranty = false);
