/*
 * Static helpers that turn free-form phone input into digit strings prefixed with a country code,
 * check the Bangladeshi mobile shape, and mask numbers for logs.
 */
namespace BusinessPlatform.Sms;

public static class Msisdn
{
    public static string? Normalize(string? raw, string countryCode = "880")
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Non-digits are dropped, and more than 24 digits yields null rather than a truncated
        // number.
        Span<char> digits = stackalloc char[24];
        int count = 0;
        foreach (char c in raw)
        {
            if (!char.IsAsciiDigit(c)) continue;
            if (count == digits.Length)
                return null;
            digits[count++] = c;
        }
        if (count == 0) return null;
        var d = new string(digits[..count]);
        if (d.StartsWith("00", StringComparison.Ordinal))   d = d[2..]; // "00" international prefix
        if (d.Length == 0) return null;
        // With the default code, "01711234567" loses its leading zero and becomes "8801711234567",
        // while "+880 1711-234567" already starts with 880 and comes back as its digits.
        if (d.StartsWith(countryCode, StringComparison.Ordinal)) return d;      // already 880…
        if (d[0] == '0') return countryCode + d[1..];                           // local 0171…
        return countryCode + d;                                                 // bare 1711…
    }

    /// <summary>
    /// Requires exactly 13 digits, starting with "8801", with a fifth digit from 3 to 9.
    /// </summary>
    public static bool IsValidBdMobile(string? msisdn) =>
        msisdn is { Length: 13 }
        && msisdn.StartsWith("8801", StringComparison.Ordinal)
        && msisdn[4] is >= '3' and <= '9'
        && msisdn.All(char.IsAsciiDigit);

    public static string Mask(string? msisdn) =>
        string.IsNullOrEmpty(msisdn) ? "(none)"
      : msisdn.Length <= 3 ? new string('*', msisdn.Length)
      : new string('*', msisdn.Length - 3) + msisdn[^3..];
}
