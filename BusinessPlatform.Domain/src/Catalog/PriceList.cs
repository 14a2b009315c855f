using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Catalog;

public class PriceList : TenantSoftDeleteEntity
{
    /// <summary>
    /// A named price list.
    /// </summary>
    public string Name { get; set; } = null!;

    // 'general' supplies the base price where an item has no row; 'b2b' only has the rows it overrides.
    public PriceListKind Kind { get; set; }

    /// <summary>
    /// IsDefault marks the list used when none is picked.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<PriceListItem> Items { get; set; } = [];
}
