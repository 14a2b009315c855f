using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// Customer invoice header. Confirming posts stock out and one voucher built
/// from the lines; payments, returns and applied credit settle it.
/// </summary>
public class SalesInvoice : TenantEntity, ICancelStamped
{
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>Invoice edits after confirm: who/when, in the status history.</summary>
    public DateTimeOffset? CorrectedAtUtc { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? CounterId { get; set; }
    public Guid? ShiftId { get; set; }
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid? PriceListId { get; set; }
    public Guid? QuotationId { get; set; }
    public DateOnly Date { get; set; }
    public DateOnly? DueDate { get; set; }
    public SaleType SaleType { get; set; }
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;
    /// <summary>Wholesale pricing was used on this bill.</summary>
    public bool IsWholesale { get; set; }

    // Totals
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal ChargesTotal { get; set; }
    /// <summary>Free-text label for the bill's charges, shown on the print.</summary>
    public string? ChargesLabel { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal RoundOff { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal CogsTotal { get; set; }

    // Settlement state — see OpenDue.
    public decimal PaidAmount { get; set; }
    /// <summary>Change handed back when the customer overpaid at the counter.</summary>
    public decimal ChangeAmount { get; set; }
    /// <summary>Manual outstanding adjustment (bounced cheques, disputed charges…).</summary>
    public decimal SettledOutstanding { get; set; }
    /// <summary>Customer returns recorded against this invoice.</summary>
    public decimal ReturnedTotal { get; set; }
    /// <summary>Of <see cref="ReturnedTotal"/>, the part that reduces what the invoice still owes.</summary>
    public decimal ReturnSettled { get; set; }
    /// <summary>Of <see cref="ReturnedTotal"/>, the part paid back in cash.</summary>
    public decimal ReturnRefunded { get; set; }
    /// <summary>Of <see cref="ReturnedTotal"/>, the part given back as reward points.</summary>
    public decimal ReturnRewardRestored { get; set; }
    /// <summary>Customer credit spent on this invoice.</summary>
    public decimal CreditApplied { get; set; }

    // Loyalty
    public int RewardPointsEarned { get; set; }
    /// <summary>Value of reward points redeemed as payment on this invoice.</summary>
    public decimal RewardRedeemed { get; set; }

    /// <summary>
    /// What the invoice still owes after payments, redeemed points and settled returns.
    /// One definition, so no caller forgets a part.
    /// </summary>
    public decimal OpenDue => GrandTotal - PaidAmount - RewardRedeemed - ReturnSettled;

    /// <summary>
    /// Recompute <see cref="Status"/> from paid + redeemed + returned + grand. Keep a call
    /// after EVERY mutation of Paid/Redeemed/Returned/Grand.
    /// </summary>
    public void RecomputeStatus()
    {
        // Draft and Cancelled are terminal for this recompute.
        if (Status is DocumentStatus.Draft or DocumentStatus.Cancelled) return;
        const decimal tol = 0.005m;
        var paidBack = PaidAmount + RewardRedeemed + ReturnSettled;
        // Returns take precedence over payment state, as on a purchase bill.
        Status = ReturnedTotal > tol && ReturnedTotal >= GrandTotal - tol
            ? DocumentStatus.Returned
            : ReturnedTotal > tol
                ? DocumentStatus.PartiallyReturned
                : paidBack >= GrandTotal - tol
                    ? DocumentStatus.Paid
                    : paidBack > tol ? DocumentStatus.PartiallyPaid : DocumentStatus.Confirmed;
    }

    public string? Notes { get; set; }
    /// <summary>Client-generated idempotency key (close-time invoice number).</summary>
    public Guid? ClientRef { get; set; }

    // Links
    public Guid? SalesPersonId { get; set; }
    public Guid? SalesChannelId { get; set; }
    public Guid? StorefrontOrderId { get; set; }
    public Guid? RecurringInvoiceId { get; set; }
    /// <summary>The service job this invoice bills.</summary>
    public Guid? JobId { get; set; }
    /// <summary>The service provider who referred the customer.</summary>
    public Guid? ReferrerId { get; set; }
    /// <summary>Exchange: the original invoice this sale replaces goods from.</summary>
    public Guid? ExchangeOfInvoiceId { get; set; }
    /// <summary>Correction lineage: the cancelled original this invoice replaces, and the replacement of a cancelled original.</summary>
    public Guid? ReplacesInvoiceId { get; set; }
    public Guid? ReplacedByInvoiceId { get; set; }
    /// <summary>Days the shop promised to take the goods back.</summary>
    public int? ReturnDaysPromised { get; set; }

    // Sales coupon
    public Guid? CouponId { get; set; }
    public string? CouponCode { get; set; }
    public decimal CouponDiscount { get; set; }

    // Credit-limit override snapshot
    public decimal? CreditLimitAtSale { get; set; }
    public decimal? CreditBalanceBefore { get; set; }
    public decimal? CreditBalanceAfter { get; set; }
    public Guid? CreditOverrideByUserId { get; set; }
    public CreditOverrideKind? CreditOverrideKind { get; set; }

    // EMI
    public int? EmiMonths { get; set; }
    public decimal EmiMarkupPercent { get; set; }
    public decimal EmiMarkup { get; set; }
    public decimal EmiDownPayment { get; set; }
    public DateOnly? EmiFirstDueDate { get; set; }

    // Delivery
    public DeliveryStage? DeliveryStage { get; set; }
    public DateOnly? DeliveredOn { get; set; }
    /// <summary>Serialised dispatch details (courier, address, tracking).</summary>
    public string? DispatchJson { get; set; }
    /// <summary>The posting held back until delivery, serialised.</summary>
    public string? DeferredPosting { get; set; }
    /// <summary>Goods left the shop but delivery is not yet confirmed.</summary>
    public bool AwaitingDelivery { get; set; }

    // Sale's own costs (delivery, loading…) and the account that pays them
    public decimal SaleCostTotal { get; set; }
    public string? SaleCostsJson { get; set; }
    public Guid? SaleCostAccountId { get; set; }

    /// <summary>Part of the grand total collected for consignors' goods.</summary>
    public decimal ConsignmentTotal { get; set; }
    /// <summary>Part of the grand total that reimburses job disbursements.</summary>
    public decimal ReimbursableTotal { get; set; }

    // Jewellery: old gold taken in part exchange
    public Guid? OldGoldPurchaseId { get; set; }
    public decimal OldGoldTotal { get; set; }
    public decimal OldGoldContra { get; set; }
    public string? OldGoldJson { get; set; }

    // Prescription (optical/pharmacy)
    public string? RxDoctor { get; set; }
    public string? RxPatient { get; set; }
    public string? RxNote { get; set; }

    public ICollection<SalesInvoiceLine> Lines { get; set; } = new List<SalesInvoiceLine>();
}
