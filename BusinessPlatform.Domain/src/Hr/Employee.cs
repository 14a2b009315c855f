using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hr;

/// <summary>
/// A tenant workforce member. The responsible user's Aegis identity is the
/// AUTHORITY for who a person is, so the Aegis User Id is the canonical key.
/// The HR-specific facts (employee code, designation, join/leave dates,
/// salary, pay type) live HERE, in Core/Hr, so Aegis stays clean.
/// </summary>
public class Employee : TenantSoftDeleteEntity
{
    /// <summary>Short human code, e.g. "E-0001"; blank is allowed but codes are unique when set.</summary>
    public string? Code { get; set; }
    /// <summary>
    /// Required display name.
    /// </summary>
    public string FullName { get; set; } = null!;
    /// <summary>The linked Aegis user Id — the canonical identity. NULL = unlinked.</summary>
    public Guid? AegisUserId { get; set; }
    /// <summary>The branch this person works at. NULL = not assigned.</summary>
    public Guid? BranchId { get; set; }
    /// <summary>
    /// Designation, Phone and Email are optional and not used in pay.
    /// </summary>
    public string? Designation { get; set; }
    /// <summary>
    /// Not the identity key; AegisUserId is.
    /// </summary>
    public string? Phone { get; set; }
    /// <summary>
    /// Optional contact address.
    /// </summary>
    public string? Email { get; set; }
    /// <summary>When the person joined.</summary>
    public DateOnly? JoinDate { get; set; }
    /// <summary>
    /// Monthly base for MonthlySalary, and the base the per-day rates of
    /// PieceWage and DailyWork are derived from.
    /// </summary>
    public decimal BaseSalary { get; set; }
    /// <summary>How this person is paid — the rule the payroll engine applies.</summary>
    public PayType PayType { get; set; }
    /// <summary>The account this person is disbursed to — stored explicitly, not derived from AegisUserId.</summary>
    public Guid? DisbursementAccountId { get; set; }
    /// <summary>
    /// Kept separate from LeftOn; the two are set independently.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>When the person left (null = still employed).</summary>
    public DateOnly? LeftOn { get; set; }
    /// <summary>
    /// Optional override of the tenant <c>IG:AnnualLeaveDays</c> entitlement for this
    /// employee. NULL = use the tenant custom setting.
    /// </summary>
    public decimal? AnnualLeaveDays { get; set; }
    /// <summary>
    /// Salary lines applied on top of BaseSalary when a payslip is built.
    /// </summary>
    public ICollection<SalaryComponent> SalaryComponents { get; set; } = new List<SalaryComponent>();
}
