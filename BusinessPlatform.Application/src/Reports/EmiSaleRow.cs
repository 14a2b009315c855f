namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One row of the EMI (instalment) sales report: an invoice that carries an
/// installment plan, with how the price splits into cash / markup and what is still owed.
/// </summary>
public sealed record EmiSaleRow(Guid InvoiceId, DateOnly Date, string Number, string Party,
    int Months, decimal MarkupPercent, decimal CashPrice, decimal Markup,
    decimal DownPayment, decimal Financed, decimal Outstanding);
