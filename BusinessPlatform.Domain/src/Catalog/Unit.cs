using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Catalog;

/// <summary>UOM master. Kept intentionally small — describes what to display and how it's used; all conversions live on <see cref="ProductUnit"/>.</summary>
public class Unit : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    public string Symbol { get; set; } = null!;
    /// <summary>
    /// Kind says how the unit is used; conversions between units belong on ProductUnit, not here.
    /// </summary>
    public UnitKind Kind { get; set; }
    public bool IsActive { get; set; } = true;
}
