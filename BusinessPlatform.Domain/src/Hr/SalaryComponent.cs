using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hr;

/// <summary>
/// One line of an employee's salary structure — a named allowance or deduction with
/// either a fixed amount or a percentage of the employee's base salary.
/// </summary>
public class SalaryComponent : TenantEntity
{
    /// <summary>
    /// The employee whose salary structure holds this line.
    /// </summary>
    public Guid EmployeeId { get; set; }
    /// <summary>
    /// Navigation to the owning employee.
    /// </summary>
    public Employee Employee { get; set; } = null!;
    /// <summary>
    /// Shown as the payslip line name.
    /// </summary>
    public string Name { get; set; } = null!;
    /// <summary>
    /// Earning or deduction decides which payslip total the line folds into.
    /// </summary>
    public SalaryComponentType Type { get; set; }
    /// <summary>The fixed amount, or the percentage when <see cref="IsPercentageOfBase"/> is true.</summary>
    public decimal Amount { get; set; }
    /// <summary>When true the line is <see cref="Amount"/>% of the employee's base salary; when false it is a fixed BDT amount.</summary>
    public bool IsPercentageOfBase { get; set; }
}
