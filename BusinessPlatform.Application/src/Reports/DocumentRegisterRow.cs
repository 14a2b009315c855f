namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Document register — the creation log of sales documents. A document's <see cref="Date"/> and <see cref="Number"/>
/// are its provenance, always shown alongside the money columns. This is NOT the ledger: record-linked reports
/// (Bookings, Returns) attribute by service business date, which for a pre-booked job can be days ahead of its
/// issue date — that gap is why this report exists alongside them. Running/banked totals are deliberately absent:
/// an issue-date sum is meaningless (see <see cref="DocumentRegisterReport"/>).
/// </summary>
public sealed record DocumentRegisterRow(
    Guid Id,
    DateOnly Date,
    string Number,
    string Party,
    decimal SubTotal,
    decimal Discount,
    decimal Tax,
    decimal GrandTotal,
    decimal Paid,
    decimal Due,
    string Status,
    decimal Charges = 0m,
    decimal RoundOff = 0m,
    string? PaidVia = null,
    DateTimeOffset? Time = null,
    decimal Change = 0m,
    decimal Settled = 0m,
    string? Channel = null,
    bool ChannelOnline = false,
    string? ChannelUrl = null,
    // Per-document tender breakdown and wholesale pricing — fill the full card's Payments section and Wholesale badge.
    IReadOnlyList<DocPaymentLeg>? Payments = null,
    bool Wholesale = false,
    // Cross-document references — where a return was drawn against / booking came from, and the follow-ups spawned *from*
    // this document.
    BusinessPlatform.Application.Sales.DocumentLink? Replaces = null,
    BusinessPlatform.Application.Sales.DocumentLink? ReplacedBy = null,
    // Paired parcel reference — the courier booking drawn from quote/invoice line items, rolled up here for the Origin column.
    BusinessPlatform.Application.Sales.CourierParcelSummary? Parcel = null,
    // Reimbursable lines (courier fee) included in GrandTotal — drives the card's Subtotal breakdown so the rows sum to the stated total.
    decimal Reimbursable = 0m);
