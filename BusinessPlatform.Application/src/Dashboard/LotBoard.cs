using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// <b>Reports 17-24 – Lot magazine report.</b> One
/// row per purchase shipment (a "lot"). Every metric on the row is
/// firmly attached to the lot it launched in: 17 quantity bought,
/// 18 cost, 19 extra cost, 20 quantity sold, 21 money coming in,
/// 22 product cost on the items sold, 23 quantity
/// lost (write-offs), 24 cost of lost items.
/// </summary>
public sealed record LotBoard(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<LotRow> Lots,
    decimal Expenses);

/// <summary>
/// One row per purchase shipment, keyed by PurchaseId. SaleCost is the last parameter and defaults
/// to zero, so positional construction can leave it out; any new parameter added before it shifts
/// every existing positional call.
/// </summary>
public sealed record LotRow(
    Guid PurchaseId,
    string Number,
    DateOnly Date,
    string Supplier,
    IReadOnlyList<LotItem> Items,
    decimal QtyBought,
    decimal Cost,
    decimal ExtraCost,
    decimal QtySold,
    decimal SalesValue,
    decimal CostOfSold,
    decimal QtyLost,
    decimal LostCost,
    decimal QtyLeft,
    decimal Profit,
    decimal SaleCost = 0m);

/// <summary>
/// One product line inside a lot, with Qty counted in the unit named by UnitSymbol.
/// </summary>
public sealed record LotItem(
    Guid ProductId,
    string Name,
    string UnitSymbol,
    decimal Qty);
