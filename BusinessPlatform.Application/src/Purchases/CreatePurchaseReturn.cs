/*
 * Immutable input records describe a purchase return: a header with optional party, warehouse,
 * purchase and refund details, plus per-line product quantities.
 */
using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Only the first five values must be given; ContainerQty defaults to 0, Damaged to false, and the
/// rest to null.
/// </summary>
public sealed record PurchaseReturnLineInput(
    System.Guid ProductId,
    System.Guid? VariantId,
    System.Guid UnitId,
    string BatchNo,
    decimal Qty,
    decimal ContainerQty = 0m,
    decimal? Rate = null,
    System.Guid? LotId = null,
    IReadOnlyList<string>? Serials = null,
    bool Damaged = false);

/// <summary>
/// Only Date and Lines are required; the optional trailing values all default to null.
/// </summary>
public sealed record CreatePurchaseReturn(
    System.Guid? PartyId,
    System.Guid? WarehouseId,
    System.Guid? PurchaseId,
    DateOnly Date,
    IReadOnlyList<PurchaseReturnLineInput> Lines,
    System.Guid? RefundAccountId = null,
    string? Notes = null,
    decimal? RefundAmount = null,
    System.Guid? ClientRef = null,
    decimal? TaxRate = null);
