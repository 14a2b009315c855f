using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Hr;

/// <summary>
/// One dated day of PieceWage work.
/// Wage math is server-side; clients pass ids + quantity and staff rates never reach the wire.
/// </summary>
public class WorkEntry : TenantEntity
{
    /// <summary>
    /// The worker whose piece work this is.
    /// </summary>
    public Guid EmployeeId { get; set; }
    /// <summary>
    /// The dated day of the work.
    /// </summary>
    public DateOnly Date { get; set; }
    /// <summary>
    /// Units produced that day; the wage is computed server-side from it.
    /// </summary>
    public decimal Quantity { get; set; }
    /// <summary>
    /// Free text for the day.
    /// </summary>
    public string? Note { get; set; }

    /// <summary>Set when included on a <see cref="Payslip"/>.</summary>
    public Guid? PayslipId { get; set; }
}
