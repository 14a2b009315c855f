/*
 * Immutable records: one summarises VAT for a month, one describes a VAT payment.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Accounting;

/// <summary>
/// Year and Month name the period; From and To give its date bounds.
/// </summary>
public sealed record VatMonthDto(
    int Year, int Month, DateOnly From, DateOnly To, DateOnly DueDate,
    decimal OutputVat, decimal InputVat, decimal NetVat, decimal Paid,
    decimal InputSetOff, decimal Payable, decimal CarryForward, bool BooksLocked);

/// <summary>
/// Carries its own period year and month; the financial account reference may be null.
/// </summary>
public sealed record VatPaymentDto(
    Guid Id, string Number, int PeriodYear, int PeriodMonth, DateOnly Date,
    decimal InputCredit, decimal Amount, Guid? FinancialAccountId, string FinancialAccountName,
    string ChallanNo, string Note, DocumentStatus Status, DateTimeOffset CreatedAtUtc);
