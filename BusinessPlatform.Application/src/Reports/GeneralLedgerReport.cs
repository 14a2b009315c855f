/*
 * Immutable records carrying report results: ledger lines for one account between two dates with
 * opening and closing amounts, and a VAT return with output, input and net totals.
 */
namespace BusinessPlatform.Application.Reports;

public sealed record GeneralLedgerRow(
    DateOnly Date, string Number, string Memo, decimal Debit, decimal Credit, decimal Running,
    Guid? PartyId = null, string? PartyName = null,
    int? SourceType = null, Guid? SourceId = null);

public sealed record GeneralLedgerReport(Guid AccountId, string Code, string Name, DateOnly From, DateOnly To, decimal Opening, decimal Closing, IReadOnlyList<GeneralLedgerRow> Rows);

public sealed record VatRateRow(decimal Rate, string Label, decimal TaxableValue, decimal TaxAmount);

/// <summary>
/// The per-rate lists default to null, so readers must handle their absence.
/// </summary>
public sealed record VatReturnReport(DateOnly From, DateOnly To, decimal OutputVat, decimal InputVat, decimal NetPayable,
    IReadOnlyList<VatRateRow>? OutputByRate = null, IReadOnlyList<VatRateRow>? InputByRate = null);
