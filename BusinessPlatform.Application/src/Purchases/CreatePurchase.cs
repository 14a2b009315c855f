using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Record a stock-IN purchase (or purchase return) from a supplier. Raw stuff — supplier, kind of purchase,
/// when, the lines + shop, and an optional note.
/// </summary>
public sealed record CreatePurchase(
    Guid? PartyId,
    Guid? WarehouseId,
    DateOnly Date,
    SaleType PurchaseType,
    IReadOnlyList<PurchaseLineInput> Lines,
    string SupplierInvoiceNo = null,
    IReadOnlyList<SalesPaymentInput> Payments = null,
    string Notes = null,
    decimal? TaxRate = null,
    decimal Charges = 0m,
    string ChargesLabel = null,
    decimal DocumentDiscount = 0m,
    decimal ChangeAmount = 0m,
    decimal SettleOutstanding = 0m,
    Guid? SettleOutstandingAccountId = null,
    Guid? ClientRef = null,
    decimal CreditApplied = 0m,
    OwnerTopUp OwnerTopUp = null,
    IReadOnlyList<PurchaseExtraCostInput> ExtraCosts = null,
    Guid? ExtraCostAccountId = null,
    string Currency = null,
    decimal? ExchangeRate = null,
    Guid? LetterOfCreditId = null);
