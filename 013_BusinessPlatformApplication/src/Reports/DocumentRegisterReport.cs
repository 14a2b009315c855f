using BusinessPlatform.Domain.ValueObjects;

namespace BusinessPlatform.Application.Reports;

/// <summary>One row in the document register — sales invoices OR purchase bills.
/// Same fields for both sides; the consumer decides how to interpret them.</summary>
/// <param name="Phone">Enriched at query time from Parties so operators reaching
/// out to a debtor don't have to leave the report. Null when the party
/// has no phone on file.</param>
/// <param name="Containers">Number of container markers (empties
/// only) carried on this transaction. Surfaced as a column on the
/// sales / purchase register headed <c>Containers</c>. Computed at SQL
/// time via a subquery against <c>TransactionLineContainers</c> +
/// <c>ContainerTypes</c>; <c>0</c> when the transaction didn't use
/// container tracking. Added in v1.9.47.</param>
public sealed record DocumentRegisterRow(
    Guid Id,
    DateOnly Date,
    string Number,
    string? Party,
    decimal SubTotal,
    decimal Tax,
    decimal GrandTotal,
    decimal Paid,
    decimal Due,
    string Status,
    string? Phone = null,
    DateTimeOffset? Time = null,
    decimal Containers = 0m,
    // v2.8.1: tax-treatment flags carried through to the Detailed Sales
    // and Detailed Purchases registers' Rate (%) column. The Simple
    // reports intentionally ignore these (no Rate column there).
    bool TaxInclusive = false,
    bool TaxExempt = false,
    bool ZeroRated = false);

/// <summary>Operational totals (sub-total / discount / tax / grand) plus
/// settlement totals (paid / due) for a date range over sales or
/// purchase invoices. One report type serves both directions; the UI
/// reads from the matching nav and shows "Total Sales" or "Total
/// Purchases" depending on context.</summary>
/// <param name="TotalCharges">v1.9.27 — equals to <c>TotalTax</c>:
/// <see cref="DocumentTotals.Charges"/> aliases the tax bucket so this
/// shapshot of the "other charges" total is always <c>TotalTax</c>.
/// Surfaced as a 'Charges' column in the Detailed (line-level) register
/// only.</param>
/// <param name="TotalRoundOff">Sum of per-transaction roundoffs across
/// the filtered set. Surfaced as a 'Round Off' column in the Detailed
/// register and as a literal column in the Simple register (always
/// present in the legacy 9-column schema across every branch).</param>
/// <param name="TotalReimbursable">Sum of
/// per-transaction <c>ReimbursableAmount</c> across the filtered set.
/// Surfaced as a 'Reimb' column in both Simple and Detailed registers.</param>
public sealed record DocumentRegisterReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<DocumentRegisterRow> Rows,
    decimal TotalSubTotal,
    decimal TotalDiscount,
    decimal TotalTax,
    decimal TotalGrand,
    decimal TotalPaid,
    decimal TotalDue,
    decimal TotalCharges = 0m,
    decimal TotalRoundOff = 0m,
    decimal TotalReimbursable = 0m);
