namespace BusinessPlatform.Application.Dashboard;

/// <summary>The stretch of days the cashflow chart covers.</summary>
public enum CashflowRange
{
    /// <summary>The last 7 days.</summary>
    Days7 = 0,

    /// <summary>The last 15 days.</summary>
    Days15 = 1,

    /// <summary>The current month.</summary>
    Month = 2,

    /// <summary>The current year.</summary>
    Year = 3,
}
