namespace BusinessPlatform.Application.Sync;

/// <summary>Wire shape for a sales invoice line on push + pull.</summary>
public sealed record SyncSalesInvoiceLine(
    Guid Id,
    Guid SalesInvoiceId,
    Guid ProductId,
    Guid? VariantId,
    Guid UnitId,
    decimal Qty,
    decimal QtyBase,
    decimal Rate,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal LineTotal,
    int LineNo);
