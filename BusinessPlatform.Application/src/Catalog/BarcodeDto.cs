/*
 * Immutable transfer shape for one barcode of a product.
 */
namespace BusinessPlatform.Application.Catalog;

public sealed record BarcodeDto(
    Guid Id,
    Guid ProductId,
    Guid? VariantId,
    string Barcode,
    bool IsPrimary);
