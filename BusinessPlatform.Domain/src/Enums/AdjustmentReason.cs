/*
 * Reasons for an adjustment; Other is pinned at 99, apart from the rest.
 */
namespace BusinessPlatform.Domain.Enums;

public enum AdjustmentReason
{
    Damage,
    Theft,
    CountCorrection,
    Expiry,
    Opening,
    EntryCorrection,
    Wastage,
    Other = 99
}
