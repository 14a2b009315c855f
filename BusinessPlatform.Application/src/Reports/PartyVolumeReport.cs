namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One party's business over a period — the trade they traded and what is
/// still owed. The shared row of the supplier and customer reports.
/// </summary>
public sealed record PartyVolumeRow(
    Guid PartyId,
    string? Party,
    string? Phone,
    int TxnCount,
    decimal Total,
    decimal Paid,
    decimal Due);

/// <summary>
/// The supplier (or customer, when <see cref="Customers"/>) report: every
/// party dealt with over the period.
/// </summary>
public sealed record TopPartiesReport(
    DateOnly From,
    DateOnly To,
    bool Customers,
    IReadOnlyList<PartyVolumeRow> Rows,
    decimal Total,
    decimal TotalDue);
