/*
 * Carries a purchase return's header, goods lines, totals, container credit amount and quantity,
 * optional cash-refund or payable-reduction split, and status, which defaults to Confirmed.
 * Callers may omit the defaulted trailing parameters and set Window and party contact through
 * initializers.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Purchases;

/// <summary>رأس + سطور (بضاعة) + رصيد فوارغ.</summary>
public sealed record PurchaseReturnDetailDto(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    DateOnly Date,
    Guid? PurchaseId,
    string? PurchaseNumber,
    decimal SubTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string? Notes,
    IReadOnlyList<PurchaseReturnLineDto> Lines,
    DateTimeOffset CreatedAtUtc,
    decimal ContainerCredit = 0m,
    decimal ContainerCreditQty = 0m,
    decimal? CashRefunded = null,
    decimal? PayableReduced = null,
    string? RefundAccountName = null,
    DocumentStatus Status = DocumentStatus.Confirmed)
{
    /// <summary>نافذة تصحيح المستند.</summary>
    public WindowState Window { get; init; }

    /// <summary>معلومات الطرف — اختيارية.</summary>
    public string? PartyPhone { get; init; }
    /// <summary>
    /// Init-only, so it is set through an object initializer or with-expression, never the
    /// positional constructor.
    /// </summary>
    public string? PartyAddress { get; init; }
}
