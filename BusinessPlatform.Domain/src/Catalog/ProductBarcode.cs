using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

/// <summary>A barcode row always attaches to the base product; <see cref="UnitId"/> indicates the packaging level it encodes and <see cref="VariantId"/> optionally narrows the sub-SKU.</summary>
public class ProductBarcode : TenantSoftDeleteEntity
{
    /// <summary>
    /// Product, optionally narrowed by variant and packaging unit, is what a scan resolves to.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid? UnitId { get; set; }
    public string Barcode { get; set; } = null!;
    /// <summary>
    /// Marks the barcode preferred when a product has several.
    /// </summary>
    public bool IsPrimary { get; set; }
}
