namespace BusinessPlatform.Application.Sales;

/// <summary>
/// The EMI plan attached to an instalment-payment invoice, with its schedule
/// worked out: which instalments are paid, which are due, and what is still owed.
/// </summary>
public sealed record EmiDto(
    int Months,
    decimal MarkupPercent,
    decimal Markup,
    decimal DownPayment,
    decimal Financed,
    decimal Outstanding,
    decimal OverdueAmount,
    int OverdueCount,
    DateOnly? NextDueDate,
    decimal NextDueAmount,
    IReadOnlyList<EmiInstalmentDto> Schedule);

/// <summary>
/// One row of the EMI Book — an EMI sale with its customer and plan.
/// </summary>
public sealed record EmiAccountDto(
    Guid InvoiceId,
    string Number,
    DateOnly Date,
    Guid PartyId,
    string PartyName,
    string PartyPhone,
    decimal GrandTotal,
    EmiDto Emi);

/// <summary>
/// Headline EMI collection numbers.
/// </summary>
public sealed record EmiSummaryDto(
    int Active,
    decimal Outstanding,
    decimal OverdueAmount,
    int OverdueAccounts,
    decimal DueThisMonth);

/// <summary>
/// EMI sales for the book, alongside the portfolio summary.
/// </summary>
public sealed record EmiBookDto(
    IReadOnlyList<EmiAccountDto> Items,
    int Active,
    decimal Outstanding,
    decimal OverdueAmount,
    int OverdueAccounts,
    decimal DueThisMonth);
