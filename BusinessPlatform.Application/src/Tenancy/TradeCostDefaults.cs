namespace BusinessPlatform.Application.Tenancy;

using System.Text.Encodings.Web;
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

/// <summary>Which traders get the <see cref="TradeCostHead"/> layout, the built-in starter set per
/// business type, and the validation that turns a raw stored string into a clean list.</summary>
public static class TradeCostDefaults
{
    /// <summary>
    /// These four strings are what Clean accepts for Side and Mode; they are matched exactly, so
    /// changing one makes stored setups that use the old value fail validation.
    /// </summary>
    public const string Purchase = "purchase";
    public const string Sale = "sale";
    public const string Amount = "amount";
    public const string PerUnit = "perUnit";

    /// <summary>The most heads one setup may hold.</summary>
    public const int MaxHeads = 20;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // কৃষি / ৳ must come out the way the trader typed them, not as \u00a0 escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The business types that get the trade-cost layout.</summary>
    public static bool OnFor(BusinessType? type) => type is
        BusinessType.Trader or BusinessType.AgriculturalProducerSupplier or BusinessType.ImportExport or BusinessType.Distributor or BusinessType.CreditSupplier or BusinessType.FreelanceService
        or BusinessType.Wholesale or BusinessType.CommissionAgent or BusinessType.Supplier or BusinessType.Contractor;

    /// <summary>The built-in starter set for a business type: an agricultural supplier adds truck hire
    /// and unloading on the sale side, an import/export shop adds C&amp;F, port and transport, and a
    /// distributor adds van fuel and loading.</summary>
    public static IReadOnlyList<TradeCostHead> StarterFor(BusinessType? type) => type switch
    {
        BusinessType.AgriculturalProducerSupplier => AgroStarter,
        BusinessType.ImportExport => ImportExportStarter,
        BusinessType.Distributor => DistributorStarter,
        _ => Starter,
    };

    /// <summary>The heads a trader's setup carries — parsed from the stored string.</summary>
    /// <remarks>Empty (never set up) or any unreadable value falls back to the starter set, so a
    /// corrupt column can't blank the trade screen.</remarks>
    public static IReadOnlyList<TradeCostHead> Parse(string? raw, BusinessType? type = null)
    {
        var starter = StarterFor(type);
        if (string.IsNullOrWhiteSpace(raw)) return starter;
        try
        {
            var heads = JsonSerializer.Deserialize<List<TradeCostHead>>(raw, Json);
            // One bad row fails Clean for the whole list, so the trader's entire setup is replaced
            // by the starter set, not just that row.
            return heads is null ? starter : Clean(heads) is { IsSuccess: true } cleaned ? cleaned.Value : starter;
        }
        catch (JsonException)
        {
            return starter;
        }
    }

    public static string Serialize(IReadOnlyList<TradeCostHead> heads) => JsonSerializer.Serialize(heads, Json);

    /// <summary>Trims, fixes up and checks what the settings drawer saved: blank names dropped, names
    /// cut to 60 characters, no rates below zero or above ten million, each side and mode on the known
    /// list, no two rows sharing an id, a fresh id for any row the drawer left blank.</summary>
    public static Result<IReadOnlyList<TradeCostHead>> Clean(IEnumerable<TradeCostHead> heads)
    {
        var clean = new List<TradeCostHead>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var h in heads)
        {
            var name = (h.Name ?? "").Trim();
            // Blank rows are skipped before the side, mode and rate checks, so a blank row with an
            // unknown side never causes a failure.
            if (name.Length == 0) continue;
            if (name.Length > 60) name = name[..60];
            if (h.Side is not (Purchase or Sale)) return Error.Validation("A cost is either for buying or for selling.");
            if (h.Mode is not (Amount or PerUnit)) return Error.Validation("A cost is either a fixed amount or a rate per unit.");
            if (h.Rate is < 0m or > 10000000m) return Error.Validation(name + ": the rate can't be below 0.");
            // A row stored without an id gets a new 12-character id on every Parse, so its id
            // changes from one read to the next until a list carrying that id is saved.
            var id = string.IsNullOrWhiteSpace(h.Id) ? Guid.NewGuid().ToString("N")[..12] : h.Id.Trim();
            // Ids are compared ordinally after trimming, so "a" and "A" count as different ids,
            // but " a" and "a" count as the same.
            if (id.Length > 40 || !ids.Add(id)) return Error.Validation("Two costs share one id.");
            // For example, a rate of 1.2345675 is stored as 1.234568.
            clean.Add(new TradeCostHead(id, name, h.Side, h.Mode, Math.Round(h.Rate, 6, MidpointRounding.AwayFromZero)));
        }
        // The limit counts only the kept rows, so 25 submitted rows pass if at least 5 of them are
        // blank.
        if (clean.Count > MaxHeads) return Error.Validation($"Up to {MaxHeads} saved costs.");
        return Result.Success<IReadOnlyList<TradeCostHead>>(clean);
    }

    /// <summary>
    /// Static initializers run in textual order. This field must stay above PurchaseStarter and the
    /// per-type sets that copy from it, or they would read it before it is set.
    /// </summary>
    public static readonly IReadOnlyList<TradeCostHead> Starter =
    [
        new("p-truck", "গাড়ি ভাড়া", Purchase, Amount, 0m),
        new("p-travel", "যাতায়াত", Purchase, Amount, 0m),
        new("p-arat", "ক্রয় আড়ৎ খরচ", Purchase, PerUnit, 0m),
        new("p-labour", "লেবার / কুলি", Purchase, PerUnit, 0m),
        new("s-arat", "আড়ৎ কমিশন", Sale, PerUnit, 0m),
        new("s-labour", "লেবার / কুলি", Sale, PerUnit, 0m),
        new("s-broker", "দালাল খরচ", Sale, Amount, 0m),
        new("s-toll", "বাজার চাঁদা / টোল", Sale, Amount, 0m),
    ];

    /// <summary>The starter set's purchase-side heads.</summary>
    private static readonly TradeCostHead[] PurchaseStarter = [.. Starter.Where(h => h.Side == Purchase)];

    /// <summary>
    /// Each per-type set reuses the starter's purchase-side rows, including their ids, and replaces
    /// only the sale side.
    /// </summary>
    private static readonly IReadOnlyList<TradeCostHead> AgroStarter =
    [
        .. PurchaseStarter,
        new("s-truck", "গাড়ি ভাড়া", Sale, Amount, 0m),
        new("s-unload", "আনলোডিং লেবার", Sale, PerUnit, 0m),
    ];

    /// <summary>C&amp;F, port and transport as sale-side heads.</summary>
    private static readonly IReadOnlyList<TradeCostHead> ImportExportStarter =
    [
        .. PurchaseStarter,
        new("s-cnf", "C&F বিল", Sale, Amount, 0m),
        new("s-port", "বন্দর খরচ", Sale, Amount, 0m),
        new("s-transport", "পরিবহন", Sale, Amount, 0m),
    ];

    /// <summary>Van fuel and loading labour as sale-side heads.</summary>
    private static readonly IReadOnlyList<TradeCostHead> DistributorStarter =
    [
        .. PurchaseStarter,
        new("s-van", "ভ্যান জ্বালানি", Sale, Amount, 0m),
        new("s-loading", "লোডিং লেবার", Sale, PerUnit, 0m),
    ];
}
