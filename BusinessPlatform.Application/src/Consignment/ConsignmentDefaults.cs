/*
 * Holds the consignment defaults and turns a tenant's stored charge list to and from JSON.
 * ParseHeads deserializes the stored text and passes it through CleanHeads, the same check applied
 * to submitted charges. Blank, malformed or rejected input falls back to the Starter list.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;

namespace BusinessPlatform.Application.Consignment;

/// <summary>Defaults for consignment commission and its charges.</summary>
public static class ConsignmentDefaults
{
    /// <summary>The default commission, in percent.</summary>
    public const decimal CommissionPercent = 6;

    /// <summary>Starter charges a fresh tenant gets.</summary>
    public static readonly IReadOnlyList<ConsignmentChargeHead> Starter =
    [
        new("c-koyali", "কয়ালী / লেবার", 0, false),
        new("c-khajna", "খাজনা / টোল", 0, true),
        new("c-crate", "ক্রেট ভাড়া", 0, true),
        new("c-transport", "গাড়ি ভাড়া", 0, false),
    ];

    /// <summary>Most charges one tenant keeps.</summary>
    public const int MaxHeads = 20;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The tenant's charges, the starter list when it hasn't set its own yet.</summary>
    public static IReadOnlyList<ConsignmentChargeHead> ParseHeads(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Starter;
        try
        {
            // A null result or any CleanHeads failure, such as a duplicate id, returns Starter
            // instead of a partly cleaned list.
            return JsonSerializer.Deserialize<List<ConsignmentChargeHead>>(raw, Json) is { } list
                   && CleanHeads(list) is { IsSuccess: true } ok ? ok.Value : Starter;
        }
        catch (JsonException)
        {
            // Malformed JSON also yields Starter, so callers never see a JsonException.
            return Starter;
        }
    }

    /// <summary>
    /// Uses the same options as ParseHeads, so its output parses back.
    /// </summary>
    public static string SerializeHeads(IReadOnlyList<ConsignmentChargeHead> heads) =>
        JsonSerializer.Serialize(heads, Json);

    /// <summary>Tidies the submitted charges into the list that's stored.</summary>
    public static Result<IReadOnlyList<ConsignmentChargeHead>> CleanHeads(
        IEnumerable<ConsignmentChargeHead> heads)
    {
        var cleaned = new List<ConsignmentChargeHead>();
        // Ordinal comparison, so "A1" and "a1" count as different ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var head in heads)
        {
            var name = (head.Name ?? "").Trim();
            // Heads with blank names are dropped silently and don't count toward MaxHeads.
            if (name.Length == 0) continue;
            if (name.Length > 60) name = name[..60];
            if (head.RatePerUnit is < 0 or > 10_000_000m)
                return Error.Validation($"{name}: the rate can't be below 0.");
            // A missing id gets the first 12 hex characters of a new Guid.
            var id = string.IsNullOrWhiteSpace(head.Id)
                ? Guid.NewGuid().ToString("N")[..12] : head.Id.Trim();
            if (id.Length > 40 || !ids.Add(id)) return Error.Validation("Two charges share one id.");
            cleaned.Add(new ConsignmentChargeHead(
                id, name, Math.Round(head.RatePerUnit, 6, MidpointRounding.AwayFromZero), head.KeptByArat));
        }
        // The cap applies after blanks are dropped: 25 heads with 5 blank names pass, but 21 named
        // heads fail.
        return cleaned.Count > MaxHeads
            ? Error.Validation($"Up to {MaxHeads} saved charges.")
            : Result.Success<IReadOnlyList<ConsignmentChargeHead>>(cleaned);
    }
}
