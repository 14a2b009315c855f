/*
 * Carries one stock shortfall line as an immutable record that pairs invoice, product, optional
 * variant and warehouse identifiers with their display names, base-unit quantities, unit cost and
 * shortfall source.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

public sealed record StockShortfallDto(
    Guid Id,
    Guid SalesInvoiceId,
    string InvoiceNumber,
    DateOnly Date,
    Guid ProductId,
    string ProductName,
    Guid? VariantId,
    string? VariantName,
    Guid WarehouseId,
    string WarehouseName,
    decimal QtyBase,
    string UnitSymbol,
    decimal UnitCost,
    ShortfallSource Source,
    decimal StillShortQtyBase,
    DateTimeOffset? ReviewedAtUtc);
