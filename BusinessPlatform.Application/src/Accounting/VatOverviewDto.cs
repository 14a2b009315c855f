namespace BusinessPlatform.Application.Accounting;

/// <summary>The VAT page's single result — 12 months, the real payments, the summary, lock.</summary>
public sealed record VatOverviewDto(
    DateOnly FiscalYearStart,
    IReadOnlyList<VatMonthDto> Months,
    IReadOnlyList<VatPaymentDto> Payments,
    decimal OutputVatBalance,
    decimal InputVatBalance,
    decimal NetPayableNow,
    DateOnly? BooksLockedUpTo);
