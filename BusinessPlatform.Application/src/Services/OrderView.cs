namespace BusinessPlatform.Application.Services;

/// <summary>Which service orders the order list shows.</summary>
public enum OrderView
{
    /// <summary>
    /// Open is zero, so it is the default when no view is given.
    /// </summary>
    Open = 0,
    DueToday = 1,
    Overdue = 2,
    ReadyNotCollected = 3,
}
