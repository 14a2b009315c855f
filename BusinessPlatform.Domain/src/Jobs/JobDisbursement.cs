using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Jobs;

/// <summary>
/// A cash advance paid out by an agent for a
/// <see cref="ServiceJob"/> — truck duty, incentive, f/l, customs fines, BGMEA
/// fees. The operation runs on agent cash, so this per-job ledger is
/// cash-settled: each row debits a payer fund account. No stock, no recipe.
/// </summary>
public class JobDisbursement : TenantEntity, ICancelStamped
{
    /// <summary>
    /// The disbursement's own document number, separate from the job's Number.
    /// </summary>
    public string Number { get; set; } = null!;
    /// <summary>
    /// The job this advance was paid for; PartyId is copied from that job.
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>The agent disbursed to (denormalised from the job).</summary>
    public Guid PartyId { get; set; }
    /// <summary>
    /// Null when no branch applies.
    /// </summary>
    public Guid? BranchId { get; set; }
    /// <summary>
    /// Business date of the payout.
    /// </summary>
    public DateOnly Date { get; set; }

    /// <summary>Free-text head: "truck duty", "incentive", "f/l", "BGMEA fee".</summary>
    public string Head { get; set; } = null!;

    /// <summary>
    /// A positive cash amount; the debit lands on FinancialAccountId.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>The payer fund account (e.g. cash-in-hand) the transfer debits.</summary>
    public Guid FinancialAccountId { get; set; }

    /// <summary>
    /// Optional paper voucher reference.
    /// </summary>
    public string? VoucherNo { get; set; }
    /// <summary>
    /// Free text alongside Head.
    /// </summary>
    public string? Note { get; set; }

    /// <summary>The invoice that billed this disbursement onward to a client
    /// (null = unbilled).</summary>
    public Guid? BilledInvoiceId { get; set; }

    /// <summary>Cross-device idempotency key.</summary>
    public Guid? ClientRef { get; set; }
    /// <summary>
    /// The three cancel fields are filled together when the row is annulled and stay null
    /// otherwise.
    /// </summary>
    public string? CancelNote { get; set; }
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }

    /// <summary>Annulled disbursements are excluded from job P&amp;L and the
    /// outstanding-advance balance.</summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;
}
