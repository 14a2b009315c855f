/*
 * Converts jewellers' weights between vori-ana-roti parts, a single roti total and grams, and
 * prices a weight at a per-vori rate. Totals are held in roti (96 per vori, 6 per ana). Split
 * breaks a total back into parts and Format writes them as "v-a-r". TryParse reads either a plain
 * vori decimal or a separated triple, with Bengali digits made Latin first.
 */
namespace BusinessPlatform.Application.Jewellery;

/// <summary>Weight conversion for Bengali / Assamese jewellers.</summary>
public static class Vori
{
    public const decimal RotiPerAna = 6;
    public const decimal AnaPerVori = 16;
    public const decimal RotiPerVori = 96;
    public const decimal GramsPerVori = 11.664m;
    public const decimal GramsPerRoti = 0.1215m;

    static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public static decimal ToRoti(decimal vori, decimal ana, decimal roti) =>
        vori * RotiPerVori + ana * RotiPerAna + roti;

    public static (int Vori, int Ana, decimal Roti) Split(decimal totalRoti)
    {
        // Negative totals become zero. Example: 200.5 roti gives 2 vori (192), 1 ana (6) and 2.5
        // roti left.
        decimal t = Math.Round(Math.Max(0, totalRoti), 3, MidpointRounding.AwayFromZero);
        int v = (int)Math.Floor(t / RotiPerVori);
        t -= v * RotiPerVori;
        int a = (int)Math.Floor(t / RotiPerAna);
        t -= a * RotiPerAna;
        return (v, a, t);
    }

    public static string Format(decimal totalRoti)
    {
        var (v, a, r) = Split(totalRoti);
        // Roti keeps up to three decimals and drops trailing zeros.
        return $"{v}-{a}-{r.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    public static decimal ToGrams(decimal roti) => Math.Round(roti * GramsPerRoti, 3, MidpointRounding.AwayFromZero);
    public static decimal FromGrams(decimal grams) => Math.Round(grams / GramsPerRoti, 3, MidpointRounding.AwayFromZero);
    public static decimal RatePerVoriFromGram(decimal ratePerGram) => Math.Round(ratePerGram * GramsPerVori, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Prices pro rata on roti: 48 roti at 1000 per vori gives 500.00, rounded half away from zero.
    /// </summary>
    public static decimal ValueOf(decimal roti, decimal ratePerVori) => R2(roti * ratePerVori / RotiPerVori);

    public static decimal? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Text with no separator is whole vori, so "1.5" gives 144 roti; a negative gives null.
        if (!text.Contains('-') && !text.Contains(' ') && !text.Contains('/') &&
            decimal.TryParse(Latin(text).Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var total))
            return total < 0 ? null : Math.Round(total * RotiPerVori, 3, MidpointRounding.AwayFromZero);

        var parts = Latin(text).Trim().Split(new[] { '-', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Missing trailing parts stay zero, so "2-3" means 2 vori 3 ana.
        if (parts.Length is < 1 or > 3) return null;
        var nums = new decimal[3];
        for (int i = 0; i < parts.Length; i++)
            if (!decimal.TryParse(parts[i], System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out nums[i]) || nums[i] < 0)
                return null;
        // Ana must be under 16 and roti under 6, or the text is rejected.
        if (nums[1] >= AnaPerVori || nums[2] >= RotiPerAna) return null;
        return Math.Round(ToRoti(nums[0], nums[1], nums[2]), 3, MidpointRounding.AwayFromZero);
    }

    static string Latin(string s)
    {
        // Assamese/Bengali numerals → Latin, so the parser accepts either.
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            // Shifts U+09E6–U+09EF to '0'–'9' by offset.
            if (c >= '\u09E6' && c <= '\u09EF') chars[i] = (char)('0' + (chars[i] - '\u09E6'));
        }
        return new string(chars);
    }
}
