namespace BusinessPlatform.Application.Reports;

/// <summary>One row in the return register. <c>Party</c> is the customer
/// for sales returns, the vendor for purchase returns. Returns have
/// no paid / due columns — CreditNotes settles refunds outside the
/// transaction so the value of a return is the sub-total + tax + grand.</summary>
/// <param name="Time">Wall-clock instant stored on the source row, or
/// <c>null</c> for imported rows from before the v1.5.3 time-capture
/// migration. Drives the <c>Sort By = Time</c> mode so same-day
/// transactions can be ordered the way the cashier actually rang them up.</param>
/// <param name="Containers">Number of container markers (empties
/// only) returned on this transaction. List column on the register
/// and detailed report. <c>0</c> when the return didn't use container
/// tracking. Added in v1.9.47.</param>
public sealed record ReturnRegisterRow(
    Guid Id,
    DateOnly Date,
    string Number,
    string? Party,
    decimal SubTotal,
    decimal Tax,
    decimal GrandTotal,
    string Status,
    DateTimeOffset? Time = null,
    decimal Containers = 0m);

/// <summary>**Sales** or **purchase** returns register for a date range. The
/// Flavour property on the navigation distinguishes which table is
/// queried so the same controller endpoint + same Razor page can serve
/// both sides.</summary>
/// <param name="TotalContainers">Sum of per-return container counts
/// across the filtered set. Surfaced as a 'Containers' column in the
/// detailed return register. Added in v1.9.47.</param>
public sealed record ReturnRegisterReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ReturnRegisterRow> Rows,
    decimal TotalSubTotal,
    decimal TotalTax,
    decimal TotalGrand,
    decimal TotalContainers = 0m);
