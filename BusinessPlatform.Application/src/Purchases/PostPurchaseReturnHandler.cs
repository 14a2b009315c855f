/*
 * Declares immutable records that carry a purchase return and its lines; the enums import supplies
 * the status type.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Purchases;

public sealed record PurchaseReturnLineDto(Guid ProductId, string ProductName, decimal Qty, decimal Rate, decimal TaxAmount, decimal LineTotal, string UnitSymbol = "", decimal ContainerQty = 0, decimal ContainerValue = 0, string? ContainerProductName = null);
/// <summary>
/// Credit, refund and payable figures default to zero and Status to Draft when omitted.
/// </summary>
public sealed record PurchaseReturnDto(Guid Id, string Number, Guid PartyId, string PartyName, DateOnly Date, decimal SubTotal, decimal TaxTotal, decimal GrandTotal,
    decimal ContainerCredit = 0, decimal ContainerCreditQty = 0, decimal CashRefunded = 0, decimal PayableReduced = 0,
    DocumentStatus Status = DocumentStatus.Draft);
