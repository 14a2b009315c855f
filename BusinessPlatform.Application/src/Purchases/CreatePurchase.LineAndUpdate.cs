/*
 * Declares two immutable records that only carry data: one purchase line's figures, and header
 * fields with optional payments that reuse the sales payment input type.
 */
using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Only the first eleven values are required; omitted later ones default to zero, an empty unit
/// symbol or null.
/// </summary>
public sealed record PurchaseLineDto(
    Guid ProductId,
    string ProductName,
    Guid UnitId,
    string BatchNo,
    decimal Qty,
    decimal QtyBase,
    decimal Rate,
    decimal LandedUnitCost,
    decimal TaxRate,
    decimal TaxAmount,
    decimal LineTotal,
    decimal FreeQty = 0m,
    decimal DiscountAmount = 0m,
    string UnitSymbol = "",
    decimal ContainerQty = 0m,
    decimal ContainerValue = 0m,
    string? ContainerProductName = null,
    Guid? VariantId = null,
    decimal ReturnedQty = 0m,
    decimal ReturnUnitNet = 0m,
    decimal ReturnUnitTax = 0m,
    DateOnly? ExpiryDate = null,
    IReadOnlyList<string>? Serials = null);

/// <summary>
/// Only PartyId, which may be null, and Date are required.
/// </summary>
public sealed record UpdatePurchase(
    Guid? PartyId,
    DateOnly Date,
    string? SupplierInvoiceNo = null,
    string? Notes = null,
    string? ChargesLabel = null,
    IReadOnlyList<SalesPaymentInput>? Payments = null,
    decimal ChangeAmount = 0m);
