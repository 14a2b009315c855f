using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hr;

/// <summary>
/// One ad-hoc, PER-PERSON pay movement between salary days — a bonus, an incentive,
/// an advance or a deduction — that the salary engine folds into the NEXT payslip.
/// It is its own ledger, separate from the structured <see cref="SalaryComponent"/>
/// earnings/deductions; the two combine: structured components build the base and
/// each un-settled adjustment is added (earning kinds) or removed (deduction) on top
/// before the payslip is priced. Whether money also moves on the spot is decided by
/// <see cref="Settlement"/>.
/// </summary>
public class EmployeePayAdjustment : TenantEntity
{
    /// <summary>The owner-facing number (e.g. ADJ-202607-0001), minted in the service.</summary>
    public string Number { get; set; } = null!;
    /// <summary>
    /// The one employee this adjustment belongs to.
    /// </summary>
    public Guid EmployeeId { get; set; }
    /// <summary>
    /// Only Deduction lowers pay; every other kind raises it.
    /// </summary>
    public EmployeePayKind Kind { get; set; }
    /// <summary>
    /// The date of the movement; it folds into the next payslip.
    /// </summary>
    public DateOnly Date { get; set; }
    /// <summary>Always positive; the <see cref="Kind"/> decides whether the payslip adds or removes it.</summary>
    public decimal Amount { get; set; }
    /// <summary>
    /// Immediate also moves money now and needs FinancialAccountId.
    /// </summary>
    public PayAdjustmentSettlement Settlement { get; set; }
    /// <summary>The cash/bank account the movement posts against (required only when <see cref="Settlement"/> is <see cref="PayAdjustmentSettlement.Immediate"/>).</summary>
    public Guid? FinancialAccountId { get; set; }
    /// <summary>The payslip that folded this adjustment in; null until that payslip is created.</summary>
    public Guid? PayslipId { get; set; }
    /// <summary>
    /// Free text for the adjustment.
    /// </summary>
    public string? Note { get; set; }

    /// <summary>True for every kind except <see cref="EmployeePayKind.Deduction"/>.</summary>
    public bool IsEarning => Kind != EmployeePayKind.Deduction;
    /// <summary>The signed effect on net pay (+<see cref="Amount"/> for an earning kind, −<see cref="Amount"/> for a deduction) — the one place the sign is decided, so every reader agrees.</summary>
    public decimal SignedAmount => IsEarning ? Amount : -Amount;
}
