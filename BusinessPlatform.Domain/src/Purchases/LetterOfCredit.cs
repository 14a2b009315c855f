using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Purchases;

/// <summary>
/// A documentary credit (LC) for a foreign-currency import: a historical
/// ledger of the L/C's life (opened → amendments → shipment →
/// maturity/acceptance → payment → settlement), where every event is its own
/// voucher. One LC can cover several shipments/bills (partial + installment
/// settlement).
/// </summary>
public class LetterOfCredit : TenantEntity
{
    public string Number { get; set; } = null!;
    /// <summary>The bank holding the margin deposit.</summary>
    public Guid BankAccountId { get; set; }
    public Guid SupplierId { get; set; }
    public Guid? BranchId { get; set; }
    public string Currency { get; set; } = null!;

    /// <summary>Total authorised value in the import's currency.</summary>
    public decimal AmountFc { get; set; }
    /// <summary>Margin requirement %.</summary>
    public decimal MarginPercent { get; set; }

    public DateOnly OpenedOn { get; set; }
    public DateOnly? ExpiryOn { get; set; }
    /// <summary>When the shipment was made.</summary>
    public DateOnly? ShippedOn { get; set; }
    /// <summary>When the credit fully retired.</summary>
    public DateOnly? RetiredOn { get; set; }

    /// <summary>Denormalised: net margin lodged − margin released.</summary>
    public decimal MarginHeld { get; set; }
    public LcStatus Status { get; set; } = LcStatus.Opened;

    public string? Notes { get; set; }
    public Guid? ClientRef { get; set; }

    /// <summary>
    /// Steps are the history of the credit. A cancelled step stays in this list, so filter on
    /// IsCancelled when summing.
    /// </summary>
    public ICollection<LetterOfCreditStep> Steps { get; set; } = new List<LetterOfCreditStep>();
}

/// <summary>
/// One event/voucher in the L/C's life. <b>Every state change is a step</b>:
/// amendments, usage (shipment), maturity/acceptance, documents→payment,
/// settlement, bank charges. Numbered per credit and printable. An error is
/// cancelled (never deleted) to keep the credit's history intact.
/// </summary>
public class LetterOfCreditStep : TenantEntity
{
    public Guid LetterOfCreditId { get; set; }
    public LetterOfCredit LetterOfCredit { get; set; } = null!;

    /// <summary>Per-credit serial.</summary>
    public string Number { get; set; } = null!;
    public LcStepKind Kind { get; set; }
    public DateOnly Date { get; set; }

    /// <summary>
    /// Home figure: for Opened the margin lodged, for Usage the amount set
    /// aside against the credit, for Settlement the total applied;
    /// + for an increase / − for a decrease.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>Foreign amount of the headline money line, when the optional
    /// rate was typed.</summary>
    public decimal? ForeignAmount { get; set; }
    /// <summary>
    /// ExchangeRate is null when no rate was typed. In that case ForeignAmount is null too.
    /// </summary>
    public decimal? ExchangeRate { get; set; }
    /// <summary>Net fx gain/(loss) booked at a settlement.</summary>
    public decimal FxDifference { get; set; }

    /// <summary>The bill this step covers (Usage/Settlement).</summary>
    public Guid? PurchaseId { get; set; }
    /// <summary>The payment a Settlement step books.</summary>
    public Guid? PaymentId { get; set; }
    /// <summary>The loan the credit finances, if any (informational).</summary>
    public Guid? LoanAccountId { get; set; }

    /// <summary>Usage only — margin used for this bill.</summary>
    public decimal MarginUsed { get; set; }

    public string? Note { get; set; }
    public Guid? ClientRef { get; set; }

    /// <summary>An erroneous step: cancelled, never deleted.</summary>
    public bool IsCancelled { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    public Guid? CancelledByUserId { get; set; }
}
