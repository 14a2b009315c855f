namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// Input for saving a bundle. Only the optional trailing fields have defaults, so callers must
/// supply every leading field. Components is non-nullable but may be empty.
/// </summary>
public sealed record SaveCombo(
    string Name, string Sku, string? Description,
    Guid CategoryId, Guid BaseUnitId, Guid? TaxCodeId,
    decimal SalePrice,
    IReadOnlyList<ComboComponentInput> Components,
    // Optional — callers may omit these. The wholesale fields default
    // to null ("no value") so "operator left this alone" can be told
    // apart from "operator explicitly cleared it".
    decimal MrpPrice = 0m,
    bool IsActive = true,
    string? ImageUrl = null,
    decimal? WholesalePrice = null,
    decimal? MinWholesaleQty = null);

/// <summary>
/// List row for a bundle. Its wholesale fields are non-nullable, so a row cannot tell "cleared"
/// from "never set" the way SaveCombo's nullable ones can; both read as zero.
/// </summary>
public sealed record ComboListItem(
    Guid Id, string Name, string Sku, decimal SalePrice,
    decimal ComponentCost, decimal AvailableToAssemble,
    bool IsActive, string? ImageUrl, int ComponentCount,
    // Ids of the products pickable for variable slots.
    IReadOnlyList<Guid>? AnyVariantProductIds = null,
    // Carried so the list-row Edit action can rehydrate the editor
    // with the combo's CategoryId + BaseUnitId.
    Guid? CategoryId = null,
    Guid? BaseUnitId = null,
    // Tier pricing carried forward so the combo editor can rehydrate
    // Wholesale / Min-Qty without a follow-up GET /combos/{id}. Zero
    // when the combo never had wholesale pricing.
    decimal WholesalePrice = 0m,
    decimal MinWholesaleQty = 0m,
    // Parsed component list; null when not supplied.
    IReadOnlyList<ComboComponentDto>? Components = null);
