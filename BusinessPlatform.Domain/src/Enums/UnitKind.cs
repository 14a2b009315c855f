namespace BusinessPlatform.Domain.Enums;

// Dimension of a unit, used for conversion sanity and reporting grouping.
public enum UnitKind
{
    Count = 0,
    Weight = 1,
    Volume = 2,
    Length = 3,
    Area = 4,
    Time = 5,
    /// <summary>A service measure (a session, a visit, a job) — no physical dimension.</summary>
    Service = 6,
    /// <summary>
    /// Custom is 99, kept apart from the physical dimensions, so new dimensions can take 6 upward.
    /// </summary>
    Custom = 99
}
