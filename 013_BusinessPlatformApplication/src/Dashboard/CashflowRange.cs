namespace BusinessPlatform.Application.Dashboard;

/// <summary>The stretch of days the cashflow chart covers.</summary>
public enum CashflowRange
{
    /// <summary>The last 7 days.</summary>
    Last7 = 0,

    /// <summary>The last 15 days.</summary>
    Last15 = 1,

    /// <summary>The current month.</summary>
    ThisMonth = 2,

    /// <summary>The current year.</summary>
    ThisYear = 3,
}
