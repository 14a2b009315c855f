namespace BusinessPlatform.Domain.Sales;

// Vendor fixed the unit (Repaired) vs. brand SWAPPED it for a fresh unit
// (Replaced). Replaced → a NEW serial + a NEW sale warranty term from the
// handover date v3.1.
public enum WarrantyResolution
{
    Repaired = 0,
    /// <summary>
    /// Only Replaced starts a fresh warranty term, counted from the handover date.
    /// </summary>
    Replaced = 1
}
