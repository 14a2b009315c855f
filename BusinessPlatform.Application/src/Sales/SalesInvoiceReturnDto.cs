namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Return totals plus an optional ledger split. The split fields default to null, so a return built
/// without them carries no decomposition for the journal.
/// </summary>
public sealed record SalesInvoiceReturnDto(
    Guid Id,
    string Number,
    DateOnly Date,
    decimal GoodsTotal,
    decimal ContainerBuyBack,
    decimal ContainerBuyBackQty,
    decimal ContainerCompensation,
    decimal GrandTotal,
    // Decomposition for the account journal. CreditNote = goods accrual reversal.
    // Cash is the cash actually handed back; RewardRestored is the cash-back
    // reward this buyback freed. They share a refund account. CustomerCredit =
    // the remainder with no account (receivable, or the prepayment refund
    // payable).
    decimal? CreditNote = null,
    decimal? CashRefunded = null,
    decimal? RewardRestored = null,
    decimal? CustomerCredit = null,
    string? RefundAccountName = null);
