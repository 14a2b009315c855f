using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hr;

/// <summary>
/// A month's payroll for the whole tenant — one PayrollRun holds one Payslip per
/// active employee.
/// </summary>
public class PayrollRun : TenantEntity
{
    /// <summary>Human number for the run, e.g. "PR-2026-06".</summary>
    public string Number { get; set; } = null!;
    /// <summary>Pay period year, e.g. 2026.</summary>
    public int PeriodYear { get; set; }
    /// <summary>Pay period month 1–12, e.g. 6 for June.</summary>
    public int PeriodMonth { get; set; }
    /// <summary>Draft while being edited, Confirmed once posted, Cancelled if voided.</summary>
    public PayrollStatus Status { get; set; }
    /// <summary>The sum of every payslip's gross pay, denormalised onto the run for reporting.</summary>
    public decimal TotalGross { get; set; }
    /// <summary>The sum of every payslip's deductions, denormalised onto the run for reporting.</summary>
    public decimal TotalDeduction { get; set; }
    /// <summary>The sum of every payslip's net pay, denormalised onto the run for reporting.</summary>
    public decimal TotalNet { get; set; }
    /// <summary>Set when the payroll is recorded as paid — the disbursement date.</summary>
    public DateOnly? PaidDate { get; set; }
    /// <summary>
    /// One slip per active employee; the run totals are sums over these slips.
    /// </summary>
    public ICollection<Payslip> Payslips { get; set; } = new List<Payslip>();
}

/// <summary>
/// A single employee's pay for one <see cref="PayrollRun"/> — gross, deduction and
/// net, with the itemised rule lines that add up to them.
/// </summary>
public class Payslip : TenantEntity
{
    /// <summary>The parent <see cref="PayrollRun"/> this slip belongs to.</summary>
    public Guid PayrollRunId { get; set; }
    /// <summary>
    /// Navigation to the parent run.
    /// </summary>
    public PayrollRun PayrollRun { get; set; } = null!;
    /// <summary>The paid <see cref="Employee"/> for this slip.</summary>
    public Guid EmployeeId { get; set; }
    /// <summary>Total gross pay before deductions — the sum of every earning line.</summary>
    public decimal Gross { get; set; }
    /// <summary>Total deductions — the sum of every deduction line, regardless of percent- or flat-based.</summary>
    public decimal Deduction { get; set; }
    /// <summary>Net pay this employee actually receives — <see cref="Gross"/> minus <see cref="Deduction"/>.</summary>
    public decimal Net { get; set; }
    /// <summary>The same lifecycle as the parent run — a paid/cancelled run locks every slip.</summary>
    public PayrollStatus Status { get; set; }
    /// <summary>
    /// Earning lines sum to Gross and deduction lines to Deduction; e.g. 20000 − 1500 = 18500 Net.
    /// </summary>
    public ICollection<PayslipLine> Lines { get; set; } = new List<PayslipLine>();
}

/// <summary>
/// One rule applied to compute a payslip — a named earning or deduction, shown on
/// the payslip.
/// </summary>
public class PayslipLine : TenantEntity
{
    /// <summary>The parent <see cref="Payslip"/> this rule belongs to.</summary>
    public Guid PayslipId { get; set; }
    /// <summary>
    /// Navigation to the parent payslip.
    /// </summary>
    public Payslip Payslip { get; set; } = null!;
    /// <summary>Human label, e.g. "Basic", "House Rent", "Provident Fund".</summary>
    public string ComponentName { get; set; } = null!;
    /// <summary>Earning or a deduction, decides how the line folds into <see cref="Payslip.Gross"/> vs <see cref="Payslip.Deduction"/>.</summary>
    public SalaryComponentType Type { get; set; }
    /// <summary>The resolved money amount — a flat BDT value once the percentage/base is applied.</summary>
    public decimal Amount { get; set; }
    /// <summary>The percentage used to derive <see cref="Amount"/>, kept for display/audit; null for a flat-amount line.</summary>
    public decimal? PercentOfBase { get; set; }
}
