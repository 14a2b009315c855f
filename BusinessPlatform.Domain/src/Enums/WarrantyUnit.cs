namespace BusinessPlatform.Domain.Enums;

// What the warranty period counts in. None / Lifetime are special: the item
// has no warranty term / no expiry. v2.3.
public enum WarrantyUnit
{
    /// <summary>
    /// None is 0, so an unset unit reads as no warranty rather than a zero-length term.
    /// </summary>
    None = 0,
    Days = 1,
    Months = 2,
    Years = 3,
    Lifetime = 4
}
