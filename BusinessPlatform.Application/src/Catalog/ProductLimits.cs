namespace BusinessPlatform.Application.Catalog;

/// <summary>The longest each product field may be — one list for every import path and catalogue form, so what the
/// bulk import allows, the manual forms accept too.</summary>
public static class ProductLimits
{
    /// <summary>
    /// These limits are checked after trimming, so surrounding spaces never count: "  abc  " passes
    /// a limit of 3. A null value always passes, and the message reports the trimmed length.
    /// </summary>
    public const int Name = 256;
    public const int Sku = 64;
    public const int Description = 2000;
    public const int Location = 256;
    public const int Fits = 300;
    public const int SerialLabel = 30;
    public const int ScaleCode = 8;
    public const int VariantName = 256;
    public const int BatchNo = 64;

    /// <summary>The message for a field that runs past <paramref name="max"/>, or null when it fits — messages name
    /// the field and the count.</summary>
    public static string? TooLong(string field, string? value, int max)
        => value is not null && value.Trim().Length > max
            ? $"{field} is too long ({value.Trim().Length} characters). Keep it to {max} characters."
            : null;
}
