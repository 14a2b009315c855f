namespace BusinessPlatform.Application.Catalog;

/// <summary>A pharmacy product: active ingredient, strength, dosage form, who makes it, and what its tablet/
/// strip/pack sell for (any of those can be unset).</summary>
public sealed record MedicineDto(Guid Id, string Name, string? Strength, string? DosageForm, string? GenericName,
    string? CompanyName, decimal? UnitPrice, decimal? StripPrice, int? UnitsPerStrip, string? PackSize, decimal? PackPrice);
