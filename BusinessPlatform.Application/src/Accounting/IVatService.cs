using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Accounting;

/// <summary>VAT payment (chalan) — the "actual" leg of cash-basis VAT. The
/// overview & month views derive everything else from the ledger, so the only
/// stored artifact is the payment itself.</summary>
public interface IVatService
{
    /// <summary>The VAT year overview, from the given fiscal-year start, and the
    /// books-locked flag.</summary>
    Task<VatOverviewDto> OverviewAsync(DateOnly? fiscalYearStart, CancellationToken ct);

    /// <summary>One month drill-down.</summary>
    Task<VatMonthDto> MonthAsync(int year, int month, CancellationToken ct);

    /// <summary>
    /// A payment is the only stored VAT record; the other VAT figures come from the ledger.
    /// </summary>
    Task<Result<VatPaymentDto>> PayAsync(PayVat input, CancellationToken ct);
    /// <summary>
    /// Cancels the stored payment; the overview then recomputes from the ledger.
    /// </summary>
    Task<Result> CancelPaymentAsync(Guid id, CancellationToken ct);

    /// <summary>The owner's explicit close of the books.</summary>
    Task<Result> SetBooksLockAsync(SetBooksLock input, CancellationToken ct);
}
