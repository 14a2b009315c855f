using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Inventory;

/// What a P1-C* fix costs, before it is committed: one row per product in the revalued
/// warehouses. Only the products whose carried cost is actually wrong are listed —
/// <see cref="ValueChange"/> sums to the reconciliation variance, so the preview and the
/// revaluation cannot disagree about the money. Every list is capped by the DB, which is
/// the point: the operator sees a ranked sample and a total, never a million rows.
public sealed record RevaluePreviewLine(
    Guid ProductId, Guid? VariantId,
    decimal OnHand,
    decimal OldCost, decimal NewCost, decimal ValueChange,
    string Treatment,                      //  LoadedCost | CostVariance
    decimal SoldCostChange,
    decimal WrittenOffCostChange,
    int DocumentsRestated,
    // E5: how many manufacturing batches in these warehouses own the stock being restated.
    // Each one is a pin in the 18.4 ledger -- the too-late / overstated-COGS classification
    // the preview most needs to warn about. Zero for ordinary (non-production) lines.
    int ProductionBatches = 0,
    // E6: how many in-transit transfer losses in these warehouses own the stock being
    // restated -- another frozen cost-variance pin (the 18.3 virtual-storage layers). Zero
    // for ordinary lines.
    int TransferLosses = 0);

/// One row of the expiry layer tables, in a common shape for the API and CSV export. The
/// expiry dimension lives on the stock layers (C1/C2): a layer whose ExpiryDate has passed
/// is expired stock and cannot be sold, even to satisfy an adjustment out.
public sealed record ExpiryLayerDto(
    Guid Id, Guid? VariantId, string VariantName, Guid WarehouseId, string Warehouse,
    string BatchNo, DateOnly? ExpiryDate, decimal QtyOnHand,
    int? DaysToExpiry, DateOnly? ReceivedOn = null);

/// Record (or correct) a layer's ExpiryDate. "derive-insufficient-fields": historical
/// stock rarely has an expiry on file, and the FEFO sale engine and the near-expiry roll
/// both already treat NULL as unknown — this lets the operator capture it at last.
public sealed record SetLayerExpiry(DateOnly? ExpiryDate);

/// A line on a warehouse-to-warehouse transfer: which product/variant and batch, how much
/// (base units), and which LOT/serials if the product is traced. The source decrements
/// and the target increments BY THE SAME base quantity — no rate conversion, no
/// GoodsIssue/GoodsReceipt doc-type mapping — so serial/lot identity survives the move and
/// the stock-count invariants hold on both sides by construction.
public sealed record TransferLineInput(
    Guid     ProductId, Guid? VariantId, string? BatchNo, decimal QtyBase,
    Guid?    LotId                      = null,   // required when the product is lot-traced
    IReadOnlyList<string>? Serials      = null);  // required when serial-traced
