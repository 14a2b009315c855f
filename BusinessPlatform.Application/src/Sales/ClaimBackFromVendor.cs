/*
 * Positional record in which only ReceiveIntoStock is required and every other value defaults to
 * null.
 */
namespace BusinessPlatform.Application.Sales;

public sealed record ClaimBackFromVendor(
    bool ReceiveIntoStock,
    Guid? WarehouseId = default,
    string? Serial = default,
    DateOnly? On = default,
    Guid? ClientRef = default);
