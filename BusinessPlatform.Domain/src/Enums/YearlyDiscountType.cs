namespace BusinessPlatform.Domain.Enums;

// How a yearly plan gets cheaper than paying monthly the rest of the year.
// None → the yearly price equals any manual override / computed (12 × monthly).
// Percent → computed as 12 × monthly × (100 − YearlyDiscountPercent) / 100.
// FixedAmount → computed as 12 × monthly − YearlyDiscountPercent (the field
// carries the flat price cut BDT instead of a percentage).
public enum YearlyDiscountType
{
    None = 0,
    Percent = 1,
    /// <summary>
    /// With monthly 500 and field 1000, the yearly price is 12 × 500 − 1000 = 5000. Under Percent
    /// with 10, it is 6000 × 90 / 100 = 5400.
    /// </summary>
    FixedAmount = 2
}
