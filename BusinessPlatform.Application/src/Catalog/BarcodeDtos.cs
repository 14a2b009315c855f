/*
 * Immutable records carrying barcode data: input for attaching a barcode to a product or variant,
 * the product details a barcode resolves to, a flat barcode-to-product entry, and a product's
 * barcode list with pricing.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Catalog;

public sealed record AddBarcodeInput(
    Guid ProductId,
    Guid? VariantId,
    string Barcode);

public sealed record BarcodeResolveDto(
    Guid ProductId,
    Guid? VariantId,
    string Name,
    string? Sku,
    Guid BaseUnitId,
    decimal SalePrice,
    decimal MrpPrice,
    bool IsService,
    bool IsCombo);

public sealed record BarcodeMapEntry(
    string Barcode,
    Guid ProductId,
    Guid? VariantId);

/// <summary>
/// Trailing parameters are optional: omitted ones become null, or 0 for MrpPrice and StockQty.
/// </summary>
public sealed record ProductBarcodesDto(
    Guid ProductId,
    string ProductName,
    string? Sku,
    decimal SalePrice,
    IReadOnlyList<BarcodeDto> Barcodes,
    bool IsService,
    bool IsCombo,
    Guid? VariantId = default,
    string? VariantName = default,
    decimal MrpPrice = 0,
    decimal StockQty = 0,
    string? UnitSymbol = default,
    string? CategoryName = default);
