/*
 * Holds one hardware catalogue unit's bilingual text, prices, stock, warranty and visibility flags
 * as plain settable properties with no behaviour of their own.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Hardware;

/// <summary>
/// A single sellable hardware unit. Super Admin curates this; the
/// public <c>/marketing/hardware</c> reader filters <c>IsActive</c> + <c>IsPublic</c>.
/// </summary>
public class HardwareProduct : AuditableEntity
{
    /// <summary>
    /// Defaults to the same value as HardwareKinds.Other, so a new product passes
    /// HardwareKinds.IsKnown until a kind is assigned.
    /// </summary>
    public string Kind { get; set; } = "other";
    public string Name { get; set; } = null!;
    public string? NameBn { get; set; }
    public string Slug { get; set; } = null!;
    public string? Description { get; set; }
    public string? DescriptionBn { get; set; }
    public decimal Price { get; set; }
    public decimal ListPrice { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new instance never has null images.
    /// </summary>
    public List<string> Images { get; set; } = new();
    public int StockOnHand { get; set; }
    public decimal CostPrice { get; set; }
    public string? Warranty { get; set; }
    public string? WarrantyBn { get; set; }
    public int WarrantyMonths { get; set; }
    public string? Specs { get; set; }
    public decimal AdvanceAmount { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Starts true, as IsPublic does, so a new product is active and public unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsPublic { get; set; } = true;
}
