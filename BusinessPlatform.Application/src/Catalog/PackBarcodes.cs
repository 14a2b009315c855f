namespace BusinessPlatform.Application.Catalog;

/// <summary>Helpers for packing barcodes: cleaning scanned/typed codes and telling the store's
/// own codes apart from makers' barcodes.</summary>
public static class PackBarcodes
{
    /// <summary>Prefix of the store's own barcodes. Makers' barcodes never start with this
    /// prefix, which is how the two are told apart.</summary>
    public const string ShopPrefix = "200";

    /// <summary>Normalises a scanned/typed barcode for storage and matching. Returns null when
    /// the input isn't a plausible barcode (length outside 4–40, or characters other than
    /// letters, digits, '-' and '.') so the caller never wires garbage into the unique index.</summary>
    public static string? Clean(string? raw)
    {
        // Null becomes empty and fails the length check. Inner spaces are removed before
        // measuring, so "12 34" is accepted as "1234", but tabs are not removed.
        var s = (raw ?? "").Trim().Replace(" ", "");
        // Length is counted after trimming and space removal: 4 to 40 characters inclusive.
        if (s.Length < 4 || s.Length > 40) return null;
        // Any character outside ASCII letters, digits, '-' and '.' rejects the whole code rather
        // than being stripped, so "AB_12" returns null. Case is kept as scanned.
        return s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.') ? s : null;
    }

    /// <summary>A code that doesn't carry the store's prefix is a maker's barcode.</summary>
    public static bool IsMakers(string code) => !code.StartsWith(ShopPrefix, StringComparison.Ordinal);
}

/// <summary>One component line for a combo composition save: the product, plus optionally the
/// specific variant.</summary>
public sealed record ComboComponentInput(Guid ProductId, Guid? VariantId, decimal Qty);

public sealed record ComboComponentDto(
    Guid ProductId, Guid? VariantId, string ProductName, string? VariantName,
    decimal Qty, decimal UnitCost, decimal OnHand,
    // The line takes any variant of this product instead of one pinned item.
    bool AnyVariant = false);

/// <summary>
/// ComponentCost and AvailableToAssemble are carried as given on each Components line.
/// </summary>
public sealed record ComboDto(
    Guid Id, string Name, string Sku, string? Description, Guid CategoryId, Guid BaseUnitId,
    Guid? TaxCodeId, decimal SalePrice, decimal MrpPrice, bool IsActive, string? ImageUrl,
    decimal ComponentCost, decimal AvailableToAssemble, IReadOnlyList<ComboComponentDto> Components,
    decimal WholesalePrice = 0m, decimal MinWholesaleQty = 0m);
