using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hr;

/// <summary>A named periodic sales target for one employee (daily / weekly / monthly / manual range).</summary>
public class SalesTarget : TenantEntity
{
    /// <summary>
    /// The one employee this target belongs to.
    /// </summary>
    public Guid EmployeeId { get; set; }
    /// <summary>
    /// A Period together with a StartDate–EndDate window.
    /// </summary>
    public SalesTargetPeriod Period { get; set; }
    /// <summary>
    /// StartDate and EndDate bound the target period.
    /// </summary>
    public DateOnly StartDate { get; set; }
    /// <summary>
    /// The end of the target window.
    /// </summary>
    public DateOnly EndDate { get; set; }
    /// <summary>
    /// The sales amount to reach in the window.
    /// </summary>
    public decimal TargetAmount { get; set; }
    /// <summary>
    /// Percentage uses CommissionPercent; the fixed reward mode ignores it.
    /// </summary>
    public SalesCommissionMode CommissionMode { get; set; }
    /// <summary>Human-entered percent for <see cref="SalesCommissionMode.Percentage"/>; unused for fixed reward mode.</summary>
    public decimal CommissionPercent { get; set; }
    /// <summary>
    /// Free text for the target.
    /// </summary>
    public string? Note { get; set; }
    /// <summary>
    /// Inactive targets are kept but switched off.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
