/*
 * Records wrapping a corrected invoice, delivery details and damaged quantities per line number.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

public sealed record CorrectSalesInvoice(CreateSalesInvoice Sale, string? Reason = null);
/// <summary>
/// Every parameter has a default: no date or account, zero collected, cash method.
/// </summary>
public sealed record MarkDelivered(
 DateOnly? Date = null,
 Guid? CollectedAccountId = null,
 decimal CollectedAmount = 0m,
 PaymentMethod CollectedMethod = PaymentMethod.Cash);
public sealed record DamagedLine(int LineNo, decimal Qty);
