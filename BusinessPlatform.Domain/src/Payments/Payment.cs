using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Payments;

/// <summary>
/// A unified money event (receipt or payment) to/from a party. Allocation across
/// multiple sales/purchases lives in <see cref="PaymentAllocation"/>.
/// </summary>
public class Payment : TenantEntity, ICancelStamped
{
    /// <summary>StatusHistory handle (who/when cancelled) — see ICancelStamped.</summary>
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>Payment-voucher correction after confirm: who/when, in the status history.</summary>
    public DateTimeOffset? CorrectedAtUtc { get; set; }
    public Guid? BranchId { get; set; }
    public string Number { get; set; } = null!;
    public PaymentDirection Direction { get; set; }
    public Guid? PartyId { get; set; }              // null for general/cash-only payments
    public Guid FinancialAccountId { get; set; }
    public PaymentMethod Method { get; set; }
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// AllocatedAmount is the sum of the Allocations. The rest of Amount stays as unallocated party
    /// credit.
    /// </summary>
    public decimal AllocatedAmount { get; set; }
    /// <summary>Portion of a deferred-revenue return that was settled at the counter.</summary>
    public decimal DeferredReleased { get; set; }
    /// <summary>Foreign-currency amount, for a money event in a foreign currency:
    /// <see cref="Amount"/> is always the HOME settled figure on the account/ledger; ForeignAmount is the
    /// same movement expressed in ForeignCurrency at ExchangeRate, and FxDifference is the realized gain/loss.
    /// Null/0 for a plain home-currency payment.</summary>
    public string? ForeignCurrency { get; set; }
    public decimal? ForeignAmount { get; set; }
    public decimal? ExchangeRate { get; set; }
    public decimal FxDifference { get; set; }
    /// <summary>
    /// FxAccountOut is the foreign-currency counterpart amount on the outgoing account in a foreign
    /// transfer.
    /// </summary>
    public decimal? FxAccountOut { get; set; }
    public string? Reference { get; set; }        // cheque no, trx id, etc.
    public string? Note { get; set; }
    /// <summary>Optional client-generated id — read by reconnect dedupe to
    /// match an orphan whose response was lost.</summary>
    public Guid? ClientRef { get; set; }
    public Guid? JobId { get; set; }

    public string? ChequeNo { get; set; }
    public string? ChequeBank { get; set; }
    public DateOnly? ChequeDate { get; set; }
    /// <summary>Cheque facet: where the instrument is in its life. Null =
    /// a plain non-cheque receipt/payment.</summary>
    public ChequeStatus? ChequeStatus { get; set; }
    /// <summary>When the instrument was settled.</summary>
    public DateOnly? ChequeSettledOn { get; set; }
    /// <summary>The outgoing leg booked when the cheque cleared. Null until cleared.</summary>
    public Guid? ChequeClearOutPaymentId { get; set; }
    /// <summary>The incoming leg booked when the cheque cleared. Null until cleared.</summary>
    public Guid? ChequeClearInPaymentId { get; set; }
    /// <summary>The charge recorded for a bounced cheque, and its date.
    /// Null when no charge was recorded.</summary>
    public decimal? ChequeBounceCharge { get; set; }
    public DateOnly? ChequeBounceChargeOn { get; set; }
    /// <summary>Who recorded the bounce, and when.</summary>
    public Guid? ChequeBouncedByUserId { get; set; }
    public DateTimeOffset? ChequeBouncedAtUtc { get; set; }
    /// <summary>The bounced instrument this one replaces. Null for plain instruments.</summary>
    public Guid? ReplacesPaymentId { get; set; }
    /// <summary>The replacement this dishonored instrument was answered with
    /// (from the original's side, so printed vouchers can name it).</summary>
    public Guid? ReplacedByPaymentId { get; set; }
    /// <summary>The document this money originated from (e.g. an exchange's
    /// return), so the drawer movement can be traced back.</summary>
    public Guid? OriginDocumentId { get; set; }
    /// <summary>
    /// Like bills, a payment is confirmed on creation.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;

    public ICollection<PaymentAllocation> Allocations { get; set; } = new List<PaymentAllocation>();
}

public class PaymentAllocation : TenantEntity
{
    public Guid PaymentId { get; set; }
    public Payment Payment { get; set; } = null!;

    public AllocationTargetType TargetType { get; set; }
    /// <summary>
    /// Which table TargetDocumentId refers to depends on TargetType.
    /// </summary>
    public Guid TargetDocumentId { get; set; }       // SalesInvoiceId or PurchaseId
    public decimal AllocatedAmount { get; set; }
}
