using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One row on the unified transactions list — every posted document (a sale or
/// a purchase) in a date range. This is the ledger view, as distinct from the
/// reports that are scoped to a single doc kind.
/// </summary>
public sealed record AllTxnRow(
    Guid Id,
    string DocKind,        // "Sale" | "Purchase"
    DateOnly Date,
    string Type,
    string Number,
    string Party,
    decimal Debit,         // charged to the account — a sale's total, a return's refund
    decimal Credit,        // settled — cash received, or paid back out
    // Receipt-time — when the sale was rung up. Null where no time of day
    // is known.
    DateTimeOffset? Time = null,
    // How the charge was settled; null on a doc kind that doesn't carry it.
    string? Method = null,
    // Whether this row is a wholesale charge.
    bool Wholesale = false,
    // The 'replaces' cross-ref, resolved to a target. Null when the
    // document replaces nothing.
    DocumentLink? Replaces = null);

/// <param name="From">Inclusive lower bound.</param>
/// <param name="To">Inclusive upper bound.</param>
/// <param name="Rows">The transactions in the range.</param>
/// <param name="TotalDebit">Sum of the debit column.</param>
/// <param name="TotalCredit">Sum of the credit column.</param>
public sealed record AllTxnReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<AllTxnRow> Rows,
    decimal TotalDebit,
    decimal TotalCredit);

/// <summary>
/// One related document — the print's courtesy 'Ref' line: the other card
/// the cashier's eye should jump to instead of hunting by name + date + amount.
/// </summary>
/// <param name="DocKind">"Sale" | "Purchase".</param>
/// <param name="Id">The other card's id, so the UI can load it on demand.</param>
/// <param name="Number">The other card's bill/PO number.</param>
/// <param name="Date">The other card's date.</param>
/// <param name="Amount">The other card's total.</param>
/// <param name="Label">How to say it on the line — e.g. "Sale" / "Replaces sale".</param>
public sealed record RelatedDocDto(
    string DocKind,
    Guid Id,
    string Number,
    DateOnly Date,
    decimal Amount,
    string Label);
