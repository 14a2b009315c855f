namespace BusinessPlatform.Application.Parties;

/// <summary>
/// Joins a party's structured contact fields (<c>addressLine</c> + <c>city</c>)
/// into a single postal address, for the places that still render one string.
/// </summary>
public static class PartyContact
{
    /// <summary>
    /// The single-string address for <paramref name="addressLine"/> +
    /// <paramref name="city"/>, or null when both are blank. Skips the city
    /// when the line already contains it, so a user who typed the city into
    /// both fields never gets it twice.
    /// </summary>
    public static string? Address(string? addressLine, string? city)
    {
        // Trimming first means whitespace-only input counts as blank.
        var line = addressLine?.Trim() ?? "";
        var cityTrim = city?.Trim() ?? "";
        // With no address line the city stands alone, and a result of null (not an empty string)
        // signals that nothing was given.
        if (line.Length == 0) return cityTrim.Length == 0 ? null : cityTrim;
        // The check ignores case, so "Main St, ankara" with the city "Ankara" is left unchanged.
        if (cityTrim.Length > 0
            && !line.Contains(cityTrim, StringComparison.OrdinalIgnoreCase))
            return line + ", " + cityTrim;
        return line;
    }
}
