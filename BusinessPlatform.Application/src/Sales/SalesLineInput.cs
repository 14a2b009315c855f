using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// One line of a sale, as the cashier built it at the counter.
///
/// Identifying a stock-keeping unit is three columns combined, not one: the product, its variant
/// (nullable — plain, non-clothing stock is keyed by product alone) and the base unit quantity. The
/// batch is named by <see cref="BatchNo"/> (set only when the variant opts into batch tracking).
///
/// <see cref="Qty"/> is the cashier's count <b>in the unit shown on the line</b>. The handler
/// converts it to base-unit quantities against the unit's factor; that line within the converted
/// stock picks the correct row. <see cref="Rate"/> is the price <b>per unit of that same selling
/// unit</b>, and is stored verbatim.
///
/// Serialised into a held bill's Payload, so this shape must round-trip.
/// </summary>
public sealed record SalesLineInput(
    Guid ProductId,
    Guid? VariantId,
    Guid UnitId,
    string BatchNo,
    decimal Qty,
    decimal Rate,
    decimal DiscountPercent = 0,
    Guid? ServiceProviderId = null,
    decimal? CommissionPercent = null,
    string? Serial = null,
    decimal ContainerQty = 0,
    IReadOnlyList<ComboVariantPick>? ComboVariants = null,
    /// <summary>Optional pick of a specific lot (overrides FEFO when supplied).</summary>
    Guid? LotId = null,
    /// <summary>Multi-serial picks — for serial-tracked products AND for component lines under a serialised combo. Length must equal Qty.</summary>
    IReadOnlyList<string>? Serials = null,
    /// <summary>Skip the auto-issue of a 90-day warranty for this line (counter manual override).</summary>
    bool WarrantyOff = false,
    /// <summary>Optional pick of a specific consignment lot (M5). Omit for company stock — kept so
    /// a held bill built before consignment still deserialises.</summary>
    Guid? ConsignmentLotId = null,
    /// <summary>Optional per-line remark — printed on the receipt under the item name (e.g.
    /// "1 in 90 warranty"), not exported, kept on the bill payload.</summary>
    string? Note = null,
    /// <summary>The PACK slip drawn for this consignment redeemed unit; persisted on the line for
    /// the event. Omit for anything that isn't a redeemed pack unit.</summary>
    Guid? RedeemPackId = null,
    /// <summary>How the line's making charge is computed: null = none, Fixed = <see cref="MakingValue"/>
    /// once, PerGram = gross weight × <see cref="MakingValue"/> (stored, not snapshotted — the card's
    /// making is rate-sensitive).</summary>
    MakingType? MakingType = null,
    /// <summary>The rim: fixed amount (Fixed) or rate per gram (PerGram).</summary>
    decimal? MakingValue = null);
