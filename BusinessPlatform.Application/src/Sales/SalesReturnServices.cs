using System.Linq.Expressions;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// A returned line. <see cref="ContainerQty"/> is the number of physical reusable
/// containers that came back with it; each one has already been re-added to stock
/// by the caller. <see cref="ContainerValue"/> is the container's value as carried
/// on the line, shown when that product is a tracked returnable.
/// </summary>
public sealed record SalesReturnLineDto(
    Guid ProductId,
    string ProductName,
    decimal Qty,
    decimal Rate,
    decimal TaxAmount,
    decimal LineTotal,
    string UnitSymbol = "",
    decimal ContainerQty = 0,
    decimal ContainerValue = 0,
    string? ContainerProductName = null,
    // Damaged marks the goods as written off rather than restocked. Their cost is
    // still reversed — the customer's payment is being handed back, so the supplier
    // invoice that carried them must be handed back too — but nothing returns to
    // stock and nothing is added to inventory.
    bool Damaged = false);

/// <summary>
/// The whole return. CreditNote, CashRefunded, RewardRestored and CustomerCredit are nullable, so
/// an absent amount stays distinct from zero, while the container figures simply default to 0.
/// Status defaults to Posted, so a caller that leaves it out gets a posted return. The totals are
/// carried as given; nothing here checks them against the lines.
/// </summary>
public sealed record SalesReturnDto(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    DateOnly Date,
    decimal SubTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    decimal CogsTotal,
    decimal? CreditNote = null,
    decimal? CashRefunded = null,
    decimal? RewardRestored = null,
    decimal? CustomerCredit = null,
    decimal ContainerCompensation = 0,
    decimal ContainerShortfallQty = 0,
    decimal ContainerBuyBack = 0,
    decimal ContainerBuyBackQty = 0,
    DocumentStatus Status = DocumentStatus.Posted);
