using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Several refund and credit amounts default to null rather than zero, so a null value reads as
/// "not recorded" and is kept apart from a recorded zero.
/// </summary>
public sealed record SalesReturnDetailDto(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    DateOnly Date,
    Guid? SalesInvoiceId,
    string SalesInvoiceNumber,
    decimal SubTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string? Notes,
    IReadOnlyList<SalesReturnLineDto> Lines,
    DateTimeOffset CreatedAtUtc,
    decimal GoodsTotal = 0,
    decimal ContainerBuyBack = 0,
    decimal ContainerBuyBackQty = 0,
    decimal ContainerCompensation = 0,
    decimal? CreditNote = null,
    decimal? CashRefunded = null,
    decimal? RewardRestored = null,
    decimal? CustomerCredit = null,
    string? RefundAccountName = null,
    DocumentStatus Status = DocumentStatus.Posted)
{
    /// <summary>
    /// When the customer had an active invoice window at the time of return,
    /// the detail page shows a discreet badge and amendment option.
    /// </summary>
    public WindowState? Window { get; init; }

    /// <summary>
    /// If this return carried a thumb-exchange, we surface the linked invoice so
    /// the detail page can show a "প্রতিস্থাপন খুচরা বিক্রয়" section. NULL for
    /// plain cash-refund returns.
    /// </summary>
    public DocumentLink? ExchangeInvoice { get; init; }

    /// <summary>
    /// Party contact fields are init-only and sit outside the positional constructor, so they stay
    /// null unless the creator sets them explicitly.
    /// </summary>
    public string? PartyPhone { get; init; }
    public string? PartyAddress { get; init; }
}
