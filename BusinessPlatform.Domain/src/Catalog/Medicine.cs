using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

/// <summary>
/// A row of the shared, priced medicine catalogue. Shop-wide, deliberately NOT a tenant
/// entity — one catalogue, many shops (each shop takes rows from it into its OWN Product
/// catalogue).
/// </summary>
public class Medicine : EntityBase
{
    /// <summary>
    /// Id of the row in the external catalogue source it was imported from.
    /// </summary>
    public int MedexId { get; set; }
    public string Name { get; set; } = null!;
    public string? Strength { get; set; }
    public string? DosageForm { get; set; }
    public string? GenericName { get; set; }
    public string? CompanyName { get; set; }
    /// <summary>
    /// Unit, strip and pack prices are separate optional figures; null means the source had none.
    /// </summary>
    public decimal? UnitPrice { get; set; }
    public decimal? StripPrice { get; set; }
    /// <summary>
    /// Example: a strip of 10 tablets at 50 means 5 per tablet, though no price is derived here.
    /// </summary>
    public int? UnitsPerStrip { get; set; }
    public string? PackSize { get; set; }
    public decimal? PackPrice { get; set; }

    /// <summary>Mirrors the catalogue source's own <c>updated_at</c> field — not
    /// <see cref="AuditableEntity.UpdatedAtUtc"/>.</summary>
    public DateTimeOffset UpdatedAtUtc { get; set; }

    /// <summary>
    /// DERIVED — never set by C#; the picker search's matching text, denormalised onto the row
    /// from <see cref="Name"/>, <see cref="GenericName"/>, <see cref="CompanyName"/> and
    /// <see cref="DosageForm"/>.
    /// </summary>
    public string? SearchText { get; private set; }
}
