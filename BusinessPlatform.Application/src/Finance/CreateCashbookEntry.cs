using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Cashbook expense/payment entry: a header against a
/// cashbook category, paid from a financial account. No invoice.
/// </summary>
public sealed record CreateCashbookEntry(
    CashbookKind Kind,                 // Expense | Payment
    Guid CategoryId,                   // cashbook category — a ChartAccount of type Cashbook
    Guid FinancialAccountId,           // the bank/till account moved
    DateOnly Date,
    decimal Amount,                     // the entry total (tax-inclusive when TaxAmount > 0)
    decimal TaxAmount = 0m,             // optional expense-tax amount within Amount; 0 = no tax
    Guid? PartyId = null,
    string? Reference = null,
    string? Note = null,
    Guid? ClientRef = null,             // stable per-entry key so a lost-ACK retry cannot double-post
    Guid? BranchId = null,              // explicit target branch;
                                        //          omitted ⇒ resolved from the category account's branch
    OwnerTopUp? OwnerTopUp = null,      // typed owner-capital payload (sole proprietorship).
                                        //      Null for every non-Drawings caller.
    bool IsReplay = false);             // set by the host, never a wire body field; a replay
                                        // carries no additional privilege.
