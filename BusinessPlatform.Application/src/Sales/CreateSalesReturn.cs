/*
 * Records that carry the data for a sales return: a header with optional party, warehouse, invoice
 * and refund details, plus its item lines.
 */
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// One returned item; when omitted, the container quantity defaults to zero and the damaged flag to
/// false.
/// </summary>
public sealed record SalesReturnLineInput(
    Guid ProductId,
    Guid? VariantId,
    Guid UnitId,
    string? BatchNo,
    decimal Qty,
    decimal Rate,
    decimal ContainerQty = 0m,
    bool Damaged = false,
    string? Serial = null,
    IReadOnlyList<ComboVariantPick>? ComboVariants = null);

public sealed record CreateSalesReturn(
    Guid? PartyId,
    Guid? WarehouseId,
    Guid? SalesInvoiceId,
    DateOnly Date,
    IReadOnlyList<SalesReturnLineInput> Lines,
    Guid? RefundAccountId = null,
    string? Notes = null,
    decimal? RefundAmount = null,
    Guid? ClientRef = null,
    decimal? TaxRate = null);
