using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Parameters;

/// <summary>
/// Generic picker row. Type values used today: Category, Brand, Unit, Country,
/// Supplier, PriceList, Holder, Branch.
/// </summary>
public class Lookup : TenantSoftDeleteEntity
{
    /// <summary>
    /// Type is a free string, so filter on the exact value each picker uses.
    /// </summary>
    public string Type { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Code { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
