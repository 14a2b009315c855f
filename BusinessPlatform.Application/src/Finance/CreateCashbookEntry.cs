using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Cashbook expense/payment entry (§11, §26): a header against a
/// cashbook category, paid from a financial account. No invoice.
/// </summary>
public sealed record CreateCashbookEntry(
    CashbookKind Kind,                 // Expense | Payment
    Guid CategoryId,                   // cashbook category — a ChartAccount of type Cashbook
    Guid FinancialAccountId,           // §26 — the bank/till account moved
    DateOnly Date,
    decimal Amount,                     // the entry total (tax-inclusive when TaxAmount > 0)
    decimal TaxAmount = 0m,             // §32 — optional expense-tax amount within Amount; 0 = no tax
    Guid? PartyId = null,
    string? Reference = null,
    string? Note = null,
    Guid? ClientRef = null,             // stable per-entry key so a lost-ACK retry cannot double-post
    Guid? BranchId = null,              // §28.10 — explicit target branch;
                                        //          omitted ⇒ resolved from the category account's branch
    OwnerTopUp? OwnerTopUp = null,      // §8 — typed owner-capital payload (sole proprietorship).
                                        //      Null for every non-Drawings caller.
    bool IsReplay = false);             // set by the host, never a wire body field; a replay
                                        // carries no additional privilege.
