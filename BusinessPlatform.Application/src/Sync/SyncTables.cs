/*
 * Defines immutable record types that carry rows for synchronization. SyncTables bundles seventeen
 * read-only lists, one per kind of row, so a whole set of tables travels as one value. The
 * category and unit records are flat rows keyed by a Guid, with active and deleted flags.
 */
using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Sync;

public sealed record SyncTables(
    IReadOnlyList<SyncCategory> Categories,
    IReadOnlyList<SyncUnit> Units,
    IReadOnlyList<SyncTaxCode> TaxCodes,
    IReadOnlyList<SyncWarehouse> Warehouses,
    IReadOnlyList<SyncProduct> Products,
    IReadOnlyList<SyncProductUnit> ProductUnits,
    IReadOnlyList<SyncProductVariant> ProductVariants,
    IReadOnlyList<SyncProductBarcode> ProductBarcodes,
    IReadOnlyList<SyncParty> Parties,
    IReadOnlyList<SyncFinancialAccount> FinancialAccounts,
    IReadOnlyList<SyncCashbookCategory> CashbookCategories,
    IReadOnlyList<SyncStockBalance> StockBalances,
    IReadOnlyList<SyncSalesInvoice> SalesInvoices,
    IReadOnlyList<SyncSalesInvoiceLine> SalesInvoiceLines,
    IReadOnlyList<SyncPayment> Payments,
    IReadOnlyList<SyncCashbookEntry> CashbookEntries,
    IReadOnlyList<SyncStockMovement> StockMovements);

    /// <summary>
    /// ParentId is nullable, so a category may have no parent. SortOrder is a plain int, and no
    /// range is enforced here.
    /// </summary>
    public sealed record SyncCategory(Guid Id, string Name, Guid? ParentId, int SortOrder, bool IsActive, bool IsDeleted);

    public sealed record SyncUnit(Guid Id, string Name, string Symbol, bool IsActive, bool IsDeleted);
