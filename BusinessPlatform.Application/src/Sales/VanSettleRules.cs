using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>Pure parsing rules for the booth handover (no I/O): never throw on bad UI input.</summary>
public static class VanSettleRules
{
    /// <summary>
    /// Enum.TryParse also accepts numeric text such as "99", so IsDefined rejects numbers that
    /// match no member; null, blank or unknown text gives false.
    /// </summary>
    public static bool IsMissingGoods(string? v) =>
        Enum.TryParse(v?.Trim(), ignoreCase: true, out VanMissingGoods m)
        && Enum.IsDefined(m);

    public static bool IsBasis(string? v) =>
        Enum.TryParse(v?.Trim(), ignoreCase: true, out VanCommissionBasis b)
        && Enum.IsDefined(b);

    /// <summary>
    /// Any text IsMissingGoods rejects falls back to WriteOff instead of throwing, so Parse only runs
    /// on checked input.
    /// </summary>
    public static VanMissingGoods MissingGoodsOf(string? v) =>
        IsMissingGoods(v) ? Enum.Parse<VanMissingGoods>(v!.Trim(), ignoreCase: true)
                          : VanMissingGoods.WriteOff;

    /// <summary>
    /// Rejected or empty text falls back to Collected.
    /// </summary>
    public static VanCommissionBasis BasisOf(string? v) =>
        IsBasis(v) ? Enum.Parse<VanCommissionBasis>(v!.Trim(), ignoreCase: true)
                   : VanCommissionBasis.Collected;
}

/// <summary>One SKU of the missing report (ST 3.7).</summary>
public sealed record VanMissingItemDto(
    Guid ProductId, Guid? VariantId, string Name, string UnitSymbol,
    decimal InVan, decimal Returned, decimal Damaged, decimal Missing,
    decimal UnitCost, decimal Value);
