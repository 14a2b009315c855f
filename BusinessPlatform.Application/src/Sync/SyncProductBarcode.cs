namespace BusinessPlatform.Application.Sync;

/// <summary>
/// Wire shape for an Upsert.ProductBarcode push from a device. VariantId and UnitId are
/// each independently optional — a barcode can target a product-only, variant-only, or
/// (older data) both FKs. IsPrimary is set true on exactly one row per product; the
/// receiver clears the flag on other barcodes for that product as part of the upsert.
/// </summary>
public sealed record SyncProductBarcode(
    Guid Id,
    Guid ProductId,
    Guid? VariantId,
    Guid? UnitId,
    string Barcode,
    bool IsPrimary,
    bool IsDeleted);
