using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>The defaults for scale-printed barcode labels and the reading,
/// writing and validation of their stored settings. Scale-weighed counters
/// default on; other kinds default off.</summary>
public static class ScaleBarcodeDefaults
{
    /// <summary>
    /// These two strings are the canonical ValueKind values; Clean rewrites any casing of them to
    /// exactly these, so stored documents always hold one of the two.
    /// </summary>
    public const string Weight = "Weight";
    public const string Price = "Price";

    /// <summary>Butchers, fishmongers, nuts and dates-and-spices shops weigh
    /// at the counter, so their labels default on.</summary>
    public static bool OnFor(BusinessType? type) =>
        type is BusinessType.Butcher or BusinessType.Fishmonger
            or BusinessType.Nuts or BusinessType.DatesSpices;

    /// <summary>The seeded default: the GS1 restricted-circulation prefixes
    /// 20-29, a 5-digit item code and a weight with 3 decimals.</summary>
    public static ScaleBarcodeSettings Starter(BusinessType? type) =>
        new(OnFor(type), "20-29", 5, Weight, 3);

    /// <summary>Reads the stored document, falling back to the starter when it
    /// is empty, unreadable or invalid.</summary>
    public static ScaleBarcodeSettings Parse(string? raw, BusinessType? type)
    {
        // Built before any parsing so every failure path returns the same starter for this type,
        // which keeps Enabled following OnFor(type).
        var fallback = Starter(type);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        try
        {
            // Only JsonException is caught; a document that parses but fails validation also
            // returns the fallback rather than a partly valid value.
            var read = JsonSerializer.Deserialize<ScaleBarcodeSettings>(raw, Json);
            if (read is not null && Clean(read) is { IsSuccess: true } cleaned) return cleaned.Value;
            return fallback;
        }
        catch (JsonException) { return fallback; }
    }

    /// <summary>Serializes with the same options <see cref="Parse"/> reads with.</summary>
    public static string Serialize(ScaleBarcodeSettings s) => JsonSerializer.Serialize(s, Json);

    /// <summary>Validates and normalizes the settings; a failure carries the reason.</summary>
    public static Result<ScaleBarcodeSettings> Clean(ScaleBarcodeSettings s)
    {
        // The comparison ignores case and surrounding spaces, so " price " becomes "Price"; null
        // or any other word leaves kind null and fails.
        var kind = s.ValueKind?.Trim() is { } raw
            ? raw.Equals(Price, StringComparison.OrdinalIgnoreCase) ? Price
            : raw.Equals(Weight, StringComparison.OrdinalIgnoreCase) ? Weight : null
            : null;
        if (kind is null)
            return Error.Validation(
                "A scale label carries either the weight or the price.");
        if (s.CodeLength is < 1 or > 8)
            return Error.Validation(
                "The item code on a scale label is 1 to 8 digits long.");
        if (s.ValueDecimals is < 0 or > 4)
            return Error.Validation(
                "The weight or price on a label has 0 to 4 decimals.");
        // Entries separated by commas, semicolons or spaces: one number ("27") or an
        // inclusive range of two equal-length runs ("20-29").
        var entries = (s.Prefixes ?? "").Split([',', ';', ' ', '،'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Between one and ten entries; an empty or all-separator string yields zero and is
        // rejected.
        if (entries.Length is < 1 or > 10)
            return Error.Validation(
                "Give the label prefixes, such as 20-29 or 2.");
        var longest = 0;
        var normalized = new List<string>();
        foreach (var entry in entries)
        {
            // Splits at the first hyphen only, so "20-29-30" gives parts "20" and "29-30", and the
            // second part then fails the digit check.
            var parts = entry.Split('-', 2, StringSplitOptions.TrimEntries);
            // Each side is 1 to 3 ASCII digits, and a range needs equal lengths, so "2-29" is
            // rejected while "20-29" passes.
            var ok = parts.All(p => p.Length is >= 1 and <= 3 && p.All(char.IsAsciiDigit))
                     && (parts.Length == 1 || parts[0].Length == parts[1].Length);
            // A reversed range such as "29-20" is rejected; int.Parse cannot overflow here because
            // each side is at most three digits.
            if (ok && parts.Length == 2 && int.Parse(parts[0]) > int.Parse(parts[1])) ok = false;
            if (!ok)
                return Error.Validation(
                    $"'{entry}' is not a label prefix. Use digits like 2 or 27, or a range like 20-29.");
            // Only the first side's length is tracked, which is enough because both sides of a
            // range have equal length.
            longest = Math.Max(longest, parts[0].Length);
            // Rejoining drops the spaces trimmed around the hyphen, so "20 - 29" is stored as
            // "20-29".
            normalized.Add(string.Join('-', parts));
        }
        // The prefix and the item code must leave room for the value and the
        // check digit in an EAN-13.
        if (longest + s.CodeLength > 11)
            return Error.Validation(
                "The prefix and item code leave no room for the weight or price on a 13-digit label.");
        // Entries are stored comma-joined whatever separator was typed, for example "20;27"
        // becomes "20,27".
        return Result.Success(new ScaleBarcodeSettings(
            s.Enabled, string.Join(',', normalized), s.CodeLength, kind, s.ValueDecimals));
    }

    /// <summary>Web defaults: camelCase names, case-insensitive reads.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
