namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The stored search form of a party's phone (<c>Party.PhoneNormalized</c>): a Bangladesh mobile
/// in any writing (local, 880, +880) becomes +8801XXXXXXXXX; any other number keeps its digits
/// and a leading +, with spaces, dashes and brackets stripped.
/// </summary>
internal static class PartyPhone
{
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (PhoneMatch.Local(raw) is { } local) return "+88" + local;
        var digits = new string([.. raw.Where(char.IsAsciiDigit)]);
        if (digits.Length == 0) return null;
        var plain = raw.TrimStart().StartsWith('+') ? "+" + digits : digits;
        return plain.Length > 16 ? plain[..16] : plain;
    }
}
