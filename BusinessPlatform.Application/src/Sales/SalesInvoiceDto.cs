namespace BusinessPlatform.Application.Sales;

using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

/// <summary>This invoice's own return-adjustment totals (the invoice detail reads them).</summary>
/// <param name="ReturnedTotal">This invoice's goods return value.</param>
/// <param name="ReturnSettled">Cash this invoice's returns settled as a refund to the customer.</param>
/// <param name="ReturnRefunded">Of <paramref name="ReturnSettled"/>, what actually went out the till.</param>
public sealed record SalesInvoiceDto(
    Guid Id, string Number, Guid PartyId, string PartyName, Guid WarehouseId, DateOnly Date,
    SaleType SaleType, DocumentStatus Status,
    decimal SubTotal, decimal DiscountTotal, decimal ChargesTotal, decimal TaxTotal, decimal GrandTotal,
    decimal PaidAmount, decimal CogsTotal, IReadOnlyList<SalesLineDto> Lines,
    DateTimeOffset CreatedAtUtc = default, Guid CreatedByUserId = default, string? CreatedByName = null,
    IReadOnlyList<SalesPaymentDto>? Payments = null,
    // Settlement details — zero/null on a plain cash invoice.
    decimal RoundOff = 0m,
    string? ChargesLabel = null, string? SalesChannelName = null,
    decimal ChangeAmount = 0m, decimal SettledOutstanding = 0m,
    bool SalesChannelIsOnline = false, string? SalesChannelUrl = null,
    int RewardPointsEarned = 0, decimal RewardRedeemed = 0m,
    decimal ReturnedTotal = 0m, decimal ReturnSettled = 0m, decimal ReturnRefunded = 0m,
    Guid? SalesPersonId = null, string? SalesPersonName = null,
    string? PartyPhone = null, string? PartyAddress = null, string? PartyCity = null,
    string? Notes = null, IReadOnlyList<SalesInvoiceReturnDto>? Returns = null,
    bool PartyIsWalkIn = false,
    // Online coupon — null when none was used.
    string? CouponCode = null,
    decimal CouponDiscount = 0m,
    // Set on an online order only — the link the customer opens to see it.
    string? PublicToken = null,
    string? OnlineOrderNumber = null,
    // The branch that made the sale — printed on the receipt. Null on a store with no branch layer.
    Guid? BranchId = null,
    string? BranchName = null,
    string? BranchAddress = null,
    string? BranchPhone = null,
    bool MultiBranch = false,
    // The counter that rang it up and the drawer shift it was rung up on — printed on the receipt
    // when the store runs per-terminal drawers. Null on a company-wide drawer.
    string? CounterName = null,
    string? ShiftNumber = null,
    // The instalment plan — set on an EMI invoice only, null on every other sale.
    EmiDto? Emi = null,
    // Set on a sale out of a godown only; null on a counter sale, which has no delivery movement.
    DeliveryStage? DeliveryStage = null,
    DateOnly? DeliveredOn = null)
{
    /// <summary>Sold to a registered business — the GST rule follows the party's state, not the session's.</summary>
    public bool IsWholesale { get; init; }

    // Nullable, unlike the two totals below, which are zero rather than absent when nothing was
    // traded in.
    public Guid? OldGoldPurchaseId { get; init; }
    public decimal OldGoldTotal { get; init; }
    public decimal OldGoldContra { get; init; }
    // Nothing initialises this list, so it stays null unless the builder sets it, even though the
    // type says non-nullable. Readers should guard against null. Record equality compares this
    // list by reference, not by its items, so two invoices with equal lines in separate lists are
    // not equal.
    public IReadOnlyList<BusinessPlatform.Application.Jewellery.OldGoldLineDto> OldGold { get; init; }

    /// <summary>Who sent the walk-in customer — null when there was no referral link.</summary>
    public Guid? ReferrerId { get; init; }
    public string? ReferrerName { get; init; }

    /// <summary>The invoice's delivery, once one has been raised — else null.</summary>
    public CourierParcelSummary? Parcel { get; init; }

    /// <summary>A delivery can be raised against it: enabled, and not yet shipped or let go.</summary>
    public bool CanSendToCourier { get; init; }

    /// <summary>Set on a cancelled invoice only — who cancelled it and when; null on every live one.</summary>
    public string? CancelledByName { get; init; }
    public DateTimeOffset? CancelledAtUtc { get; init; }

    // Nullable, and separate from Replaces and ReplacedBy, which are the links to the related
    // documents.
    public DateTimeOffset? CorrectedAtUtc { get; init; }

    /// <summary>The original, when this invoice is a correction — null on any invoice that isn't.</summary>
    public DocumentLink? Replaces { get; init; }

    /// <summary>The correction that superseded this invoice — null until one exists.</summary>
    public DocumentLink? ReplacedBy { get; init; }

    /// <summary>How the detail page offers to put this invoice right.</summary>
    public WindowState Window { get; init; }

    /// <summary>Reward value this invoice's returns restored (0 when none).</summary>
    public decimal ReturnRewardRestored { get; init; }

    // Null unless the builder assigns it. Like the other init-only properties, it keeps its value
    // when the record is copied with `with`, unless that copy overrides it.
    public ChallanDispatch? Dispatch { get; init; }

    // Extra costs on the sale — a transport charge added instead of being deducted from the
    // selling rate.
    public decimal SaleCostTotal { get; init; }
    // This reuses the purchase-side extra-cost input type for the sale side. Like the other lists
    // set by init, it is null unless assigned. Because equality on this record is by list
    // reference, a copy made with `with` shares this list with the copy it was made from.
    public IReadOnlyList<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput> SaleCosts { get; init; }
    // Nullable alongside SaleCostTotal and SaleCosts. A reader should not assume an account is
    // present just because SaleCostTotal is non-zero.
    public Guid? SaleCostAccountId { get; init; }
    public string? SaleCostAccountName { get; init; }
    /// <summary>How much of the buyer's advance was applied — 0 when none was used.</summary>
    public decimal CreditApplied { get; init; }

    // For a job-work bill — null on every sale that wasn't raised from one.
    public BusinessPlatform.Application.Jobs.JobBillInfoDto? Job { get; init; }

    /// <summary>0 unless this invoice was raised from goods received on consignment.</summary>
    public decimal ConsignmentTotal { get; init; }

    // Prescription — only a pharmacy invoice with something to record has any of this.
    public string? RxDoctor { get; init; }
    // These three prescription fields are independent nullable strings. Any of them can be set
    // without the others.
    public string? RxPatient { get; init; }
    public string? RxNote { get; init; }

    /// <summary>This invoice's sale leg of an exchange, when it was drawn on a voucher; null otherwise.</summary>
    public DocumentLink? ExchangeOf { get; init; }

    /// <summary>The purchase legs of exchanges drawn on this invoice, if any.</summary>
    public IReadOnlyList<DocumentLink> ExchangedTo { get; init; }
}
