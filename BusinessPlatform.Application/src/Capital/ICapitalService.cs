using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Payments;

namespace BusinessPlatform.Application.Capital;

/// <summary>
/// Capital sources: owner capital and bank / third-party loans. Owner capital is
/// non-repayable and deliberately absent from cost-up; loan principal is borrowed
/// money. BOTH are kept OUT of profit, but both move the cash balance. The
/// principal leg is a raw <see cref="FinancialTransaction"/> involving no customer,
/// supplier *or* employee and reports as <c>ProfitKind.NonOperating</c> — so it
/// appears in no P&amp;L. Capital lives under the Payments menu, so these reuse the
/// payments posting engine rather than re-implementing it.
/// </summary>
public interface ICapitalService
{
    /// <summary>
    /// Owner capital and loan principal move the cash balance but not profit, so the summary's
    /// figures differ from the P&amp;L.
    /// </summary>
    Task<CapitalSummaryDto> SummaryAsync(CancellationToken ct);

    // Owner capital.
    Task<IReadOnlyList<OwnerEquityDto>> ListOwnerEquityAsync(CancellationToken ct);
    Task<Result<OwnerEquityDto>> CreateOwnerEquityAsync(CreateOwnerEquity input, CancellationToken ct);
    Task<Result<OwnerEquityDto>> UpdateOwnerEquityAsync(Guid id, UpdateOwnerEquity input, CancellationToken ct);
    /// <summary>
    /// Cancelling keeps the record and returns its updated state, as loan cancellation does, rather
    /// than removing it.
    /// </summary>
    Task<Result<OwnerEquityDto>> CancelOwnerEquityAsync(Guid id, CancelRecord input, CancellationToken ct);

    // Loans.
    Task<IReadOnlyList<LoanDto>> ListLoansAsync(CancellationToken ct);
    /// <summary>
    /// The principal leg is posted through the payments engine as a non-operating transaction with
    /// no customer, supplier or employee.
    /// </summary>
    Task<Result<LoanDto>> CreateLoanAsync(CreateLoan input, CancellationToken ct);
    Task<Result<LoanDto>> UpdateLoanAsync(Guid id, UpdateLoan input, CancellationToken ct);
    Task<Result<LoanDto>> CancelLoanAsync(Guid id, CancelRecord input, CancellationToken ct);

    // Schedule + repayments.
    Task<IReadOnlyList<LoanInstallmentDto>> ListScheduleAsync(Guid loanId, CancellationToken ct);
    /// <summary>
    /// Repayments come back separately from the schedule, because one shared repayment can cover
    /// several installments.
    /// </summary>
    Task<IReadOnlyList<LoanRepaymentDto>> ListRepaymentsAsync(Guid loanId, CancellationToken ct);

    /// <summary>
    /// Repay a shared amount across the outstanding installments, oldest first.
    /// </summary>
    Task<Result<LoanRepaymentDto>> RepayLoanAsync(Guid loanId, RepayLoan input, CancellationToken ct);

    /// <summary>
    /// Pay ONE installment in full — its due plus any penalty it is still carrying.
    /// </summary>
    Task<Result<LoanRepaymentDto>> PayInstallmentAsync(Guid loanId, PayInstallment input, CancellationToken ct);

    /// <summary>
    /// Post an owner capital IN from inside another workflow, to the given account.
    /// Posts exactly one capital-in; no loan, repayment or account-correction leg.
    /// </summary>
    Task<Result<OwnerEquityEntry>> PostOwnerCapitalInAsync(
        FinancialAccount account, decimal amount, DateOnly date, string? note,
        CancellationToken ct, bool standalone = false);
}
