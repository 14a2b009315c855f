namespace BusinessPlatform.Domain.Enums;

/// <summary>
/// The gap before Cancelled leaves room for more live states.
/// </summary>
public enum DocumentStatus
{
    Draft = 0,
    Confirmed = 1,
    PartiallyPaid = 2,
    Paid = 3,
    Cancelled = 9,
    Returned = 10,
    PartiallyReturned = 11,
    /// <summary>Other names the posting code uses for the same states.</summary>
    Posted = Confirmed,
    Voided = Cancelled
}
