namespace BusinessPlatform.Application.Reports;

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
