namespace BusinessPlatform.Application.Sales;

/// <summary>Where one EMI instalment stands against its due date.</summary>
public enum EmiInstalmentStatus
{
    /// <summary>
    /// PartPaid sits between Paid and the date-driven states; a partly paid instalment can still be
    /// overdue by date.
    /// </summary>
    Paid = 0,
    PartPaid = 1,
    Overdue = 2,
    Upcoming = 3,
}
