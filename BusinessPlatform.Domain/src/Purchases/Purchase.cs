using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Purchases;

/// <summary>
/// Supplier invoice header. <see cref="PurchaseType"/> records the disposition.
/// Confirming posts one voucher built from the bill's lines.
/// </summary>
public class Purchase : TenantEntity, ICancelStamped
{
    /// <summary>StatusHistory handle (who/when cancelled) — see ICancelStamped.</summary>
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>Bill edits after confirm: who/when, in the status history.</summary>
    public DateTimeOffset? CorrectedAtUtc { get; set; }
    public Guid? BranchId { get; set; }
    public string Number { get; set; } = null!;
    public string? SupplierInvoiceNo { get; set; }
    public Guid PartyId { get; set; }                 // supplier (Vendor or Both)
    public Guid WarehouseId { get; set; }
    public Guid? PurchaseOrderId { get; set; }
    public DateOnly Date { get; set; }
    public DateOnly? DueDate { get; set; }
    public SaleType PurchaseType { get; set; }   // disposition only
    /// <summary>
    /// A purchase starts as Confirmed rather than Draft, so a new bill counts immediately.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;

    // Totals
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal DocumentDiscount { get; set; }
    public decimal FreightTotal { get; set; }
    public decimal ChargesTotal { get; set; }
    /// <summary>
    /// Operational costs on the bill (labour, loading, entertainment…) booked to
    /// your own expense accounts.
    /// </summary>
    public decimal ExtraCostTotal { get; set; }
    public Guid? ExtraCostAccountId { get; set; }    // per-bill default account
    /// <summary>The individual extra-cost entries behind <see cref="ExtraCostTotal"/>.</summary>
    public string? ExtraCostsJson { get; set; }

    public decimal TaxTotal { get; set; }
    public decimal RoundOff { get; set; }
    public decimal GrandTotal { get; set; }

    // Source-of-truth & denormalised payment state, identical in spirit to Sales Invoice.
    public decimal PaidAmount { get; set; }
    /// <summary>Supplier returns recorded against this bill (credit notes).</summary>
    public decimal ReturnedTotal { get; set; }
    /// <summary>
    /// Of <see cref="ReturnedTotal"/>, the part that reduces what the supplier
    /// bill still owes. OpenDue = Grand − Paid − ReturnSettled.
    /// </summary>
    public decimal ReturnSettled { get; set; }
    /// <summary>
    /// Supplier credit spent on this bill.
    /// </summary>
    public decimal CreditApplied { get; set; }
    /// <summary>
    /// What the supplier bill still owes after payments AND returns. One
    /// definition, so no caller forgets to subtract <see cref="ReturnSettled"/>.
    /// </summary>
    public decimal OpenDue => GrandTotal - PaidAmount - ReturnSettled;

    /// <summary>
    /// Recompute <see cref="Status"/> from paid + returned + grand. Keep a call
    /// after EVERY mutation of Paid/Returned/Grand.
    /// </summary>
    public void RecomputeStatus()
    {
        // Draft and Cancelled are terminal for this recompute. Payments and returns must never
        // move a bill out of either state.
        var s = Status;
        if (s is DocumentStatus.Draft or DocumentStatus.Cancelled) return;
        // A return covering the whole bill bar its freight marks it fully
        // credited, any smaller return partly credited; otherwise paid plus
        // settled returns decide between Paid, PartiallyPaid and Confirmed.
        const decimal tol = 0.005m;
        var paidBack = PaidAmount + ReturnSettled;
        // Returns take precedence over payment state. For example, with Grand 1,000, freight 50
        // and returns of 950, the bill is Returned even if it is unpaid.
        Status = ReturnedTotal > tol && ReturnedTotal >= GrandTotal - Math.Max(0m, FreightTotal) - tol
            ? DocumentStatus.Returned
            : ReturnedTotal > tol
                ? DocumentStatus.PartiallyReturned
                : paidBack >= GrandTotal - tol
                    ? DocumentStatus.Paid
                    : paidBack > tol ? DocumentStatus.PartiallyPaid : DocumentStatus.Confirmed;
    }

    /// <summary>Change returned when an overpayment is applied at save time.</summary>
    public decimal ChangeAmount { get; set; }

    /// <summary>Manual outstanding adjustment (bounced cheques, disputed charges…).</summary>
    public decimal SettledOutstanding { get; set; }

    /// <summary>Container reconciliation: the part of this bill's returns credited by the supplier
    /// and the part relieved by the shipper.</summary>
    public decimal ContainerCreditTotal { get; set; }
    public decimal ContainerReliefTotal { get; set; }
    /// <summary>Free-text label for the bill's carrying charges, shown on the print.</summary>
    public string? ChargesLabel { get; set; }
    public string? Notes { get; set; }

    /// <summary>Optional client-generated id — read by reconnect dedupe to
    /// match an orphan whose response was lost.</summary>
    public Guid? ClientRef { get; set; }

    /// <summary>
    /// A vendor exchange: the replacement of this cancelled original, tying both
    /// documents into one lineage.
    /// </summary>
    public Guid? ReplacesPurchaseId { get; set; }
    /// <summary>Set on a CANCELLED original whose exchange was created from it.</summary>
    public Guid? ReplacedByPurchaseId { get; set; }

    /// <summary>
    /// Foreign-currency stamp: the bill's own currency code (e.g. CNY), the rate
    /// typed at the counter, and the total in that currency. The home totals
    /// above stay authoritative.
    /// </summary>
    public string? Currency { get; set; }
    public decimal? ExchangeRate { get; set; }
    public decimal? ForeignTotal { get; set; }
    /// <summary>Foreign amount settled on this bill so far.</summary>
    public decimal ForeignPaid { get; set; }
    /// <summary>Foreign balance still owed: ForeignTotal − ForeignPaid − settled returns / rate.</summary>
    public decimal ForeignOpen => Currency is not null && ForeignTotal is { } ft
        && ExchangeRate is > 0m
            ? Math.Max(0m, ft - ForeignPaid - Math.Round(ReturnSettled / ExchangeRate.Value, 2, MidpointRounding.AwayFromZero))
            : 0m;
    /// <summary>The letter of credit this bill belongs to; null when none.</summary>
    public Guid? LetterOfCreditId { get; set; }

    public ICollection<PurchaseLine> Lines { get; set; } = new List<PurchaseLine>();
}
