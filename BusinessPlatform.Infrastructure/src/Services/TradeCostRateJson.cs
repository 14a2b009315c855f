/*
 * Turns a product's JSON cost-rate object into a code-to-rate map and back. Read treats blank or
 * malformed JSON as absent, and Write cleans the rates and caps how many entries there are.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Reading and validating the per-country/currency cost rates stored as a JSON object on a product.
/// </summary>
internal static class TradeCostRateJson
{
    private const int MaxEntries = 20;

    public static IReadOnlyDictionary<string, decimal>? Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON gives null, the same as no rates at all.
        try { return JsonSerializer.Deserialize<Dictionary<string, decimal>>(json); }
        catch (JsonException) { return null; }
    }

    public static Result<string?> Write(IReadOnlyDictionary<string, decimal> rates)
    {
        var clean = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var (code, rate) in rates)
        {
            // Blank codes or codes over 40 characters are skipped silently, and the length is
            // checked before trimming.
            if (string.IsNullOrWhiteSpace(code) || code.Length > 40) continue;
            // One rate outside 0 to 10,000,000 rejects the whole write.
            if (rate < 0 || rate > 10_000_000m) return Error.Validation("A cost rate can't be below 0.");
            // Keys are trimmed, so "FR " and "FR" merge and the later one wins. The rate 1.2345675
            // is stored as 1.234568.
            clean[code.Trim()] = Math.Round(rate, 6, MidpointRounding.AwayFromZero);
        }
        // The count is checked after skipped and merged codes are removed.
        if (clean.Count > MaxEntries) return Error.Validation($"Up to {MaxEntries} cost rates per product.");
        // An empty result is stored as null instead of "{}".
        return Result.Success(clean.Count == 0 ? null : JsonSerializer.Serialize(clean));
    }
}
