/*
 * Builds the ageing, expiring-stock, slow-stock, peak-hour, product-performance and POS shift
 * reports by querying the database context `db` and shaping the rows in memory. Most reports first
 * read the numbering settings row for its time zone, so "today" and day boundaries follow the
 * business clock rather than the server's. Ageing loads party balances and open bills, then splits
 * each balance over the bills in `BillWiseAgeingAsync`. `LoadSourcesAsync` resolves stock-movement
 * source ids against documents, POS sales and vouchers in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Masters;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Resolves movement source ids of the given types into display records, trying documents
    /// first, then POS sales, then vouchers. A table is queried only for ids the earlier tables did
    /// not match, so if an id existed in two tables the earlier one wins. Ids found nowhere are
    /// simply absent from the result.
    /// </summary>
    private async Task<Dictionary<Guid, MovementSource>> LoadSourcesAsync(IReadOnlyList<StockMovementRow> rows, params StockMovementType[] types)
    {
        var found = new Dictionary<Guid, MovementSource>();
        // Rows with no source id, or whose type is not in `types`, are ignored; with an empty
        // `types` array nothing is looked up and an empty dictionary comes back.
        var ids = rows.Where(r => r.SourceId.HasValue && types.Contains(r.Type)).Select(r => r.SourceId!.Value).Distinct().ToList();
        if (ids.Count == 0) return found;

        var docs = await db.Documents.AsNoTracking()
            .Where(d => ids.Contains(d.Id))
            .Select(d => new { d.Id, d.DocNumber, d.BusinessDate, PartyCode = d.Party.Code, PartyName = d.Party.Name })
            .ToListAsync();
        // Only document sources are marked listable; POS sales and vouchers are not.
        foreach (var d in docs)
            found[d.Id] = new MovementSource(d.Id, "document", d.DocNumber, d.BusinessDate, d.PartyCode, d.PartyName, IsListable: true);

        var nextIds = ids.Where(id => !found.ContainsKey(id)).ToList();
        if (nextIds.Count == 0) return found;

        // POS sale
        var sales = await db.PosSales.AsNoTracking()
            .Where(s => nextIds.Contains(s.Id))
            .Select(s => new { s.Id, s.BillNumber, s.BusinessDate, Customer = s.Customer != null ? s.Customer.Name : null })
            .ToListAsync();
        foreach (var s in sales)
            found[s.Id] = new MovementSource(s.Id, "pos_sale", s.BillNumber, s.BusinessDate, "", s.Customer ?? "Walk-in", IsListable: false);

        nextIds = nextIds.Where(id => !found.ContainsKey(id)).ToList();
        if (nextIds.Count == 0) return found;

        // bookkeeping voucher
        var vchs = await db.Vouchers.AsNoTracking()
            .Where(v => nextIds.Contains(v.Id))
            .Select(v => new { v.Id, v.VoucherNumber, v.VoucherDate, v.Purpose, PartyCode = v.Party != null ? v.Party.Code : "", PartyName = v.Party != null ? v.Party.Name : "" })
            .ToListAsync();
        // When a voucher has no party, its purpose text stands in as the party name, or an empty
        // string if that is null too.
        foreach (var v in vchs)
            found[v.Id] = new MovementSource(v.Id, "voucher", v.VoucherNumber, v.VoucherDate,
                v.PartyCode, v.PartyName != "" ? v.PartyName : (v.Purpose ?? ""), IsListable: false);
        return found;
    }

    /// <summary>
    /// Ages either payables (vendors) or receivables (customers) as of the business-zone today,
    /// restricted to parties whose party group's control account has the matching control type. The
    /// totals row sums each bucket over all returned rows.
    /// </summary>
    public async Task<AgeingReport> AgeingAsync(bool vendors)
    {
        // A missing settings row is an error here, since the as-of date depends on its time zone.
        var nb = await db.NumberingSettings.AsNoTracking().FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("Numbering settings missing.");
        var asOf = BusinessClock.Today(nb.TimeZoneId);
        var control = vendors ? ControlAccountType.AccountsPayable : ControlAccountType.AccountsReceivable;

        var partyIds = await db.PartyGroups
            .Where(pg => pg.ControlAccount.ControlType == control)
            .SelectMany(pg => pg.Parties)
            .Select(p => p.Id)
            .ToListAsync();
        // With no parties in scope the report is returned with empty rows and empty totals,
        // without touching the ledger.
        if (partyIds.Count == 0)
            return new AgeingReport(vendors ? "Payable (vendors)" : "Receivable (customers)", asOf, new(), new());

        // Always per-bill: splitting each party's outstanding FIFO against their open bills gives
        // a reliable breakdown — whatever the bills don't cover counts as over 90 days.
        var rows = await BillWiseAgeingAsync(control, vendors, partyIds, asOf);
        return new AgeingReport(vendors ? "Payable (vendors)" : "Receivable (customers)", asOf, rows,
            new AgeingBuckets(rows.Sum(r => r.B0_30), rows.Sum(r => r.B31_60), rows.Sum(r => r.B61_90), rows.Sum(r => r.B90p), rows.Sum(r => r.Total)));
    }

    /// <summary>
    /// Splits each party's outstanding balance over its bills, newest first (payments are taken
    /// to have settled the oldest bills); each share is aged by its bill's due date and any
    /// remainder the bills don't cover falls into the oldest bucket.
    /// </summary>
    private async Task<List<AgeingRow>> BillWiseAgeingAsync(ControlAccountType control, bool vendors, List<Guid> partyIds, DateOnly asOf)
    {
        // Ledger net is credit minus debit, so a vendor owed money already shows positive; for
        // customers the sign is flipped so a debit balance also comes out positive.
        var sign = vendors ? 1m : -1m;

        // Sums only ledger lines posted to an account of the same control type, grouped per party.
        var balances = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.PartyId != null && partyIds.Contains(e.PartyId.Value) && e.Account.ControlType == control)
            .GroupBy(e => e.PartyId!.Value)
            .Select(g => new { PartyId = g.Key, Net = g.Sum(e => e.Credit - e.Debit) })
            .ToListAsync();

        // Purchases are the bills for payables and sales for receivables; ordering newest first
        // before grouping keeps each party's list newest first, which the split below relies on.
        var billsBy = (await db.Documents.AsNoTracking()
                .Where(d => partyIds.Contains(d.PartyId)
                    && d.DocType == (control == ControlAccountType.AccountsPayable ? DocType.Purchase : DocType.Sale))
                .OrderByDescending(d => d.BusinessDate)
                .Select(d => new { d.PartyId, d.BusinessDate, Due = d.DueDate ?? d.BusinessDate, d.GrandTotal })
                .ToListAsync())
            .GroupBy(b => b.PartyId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Parties missing from this lookup get an empty name in their row.
        var names = await db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name);
        // Parties with a net of under half a paisa-style unit (0.005) or a balance in the other
        // direction are dropped entirely.
        return balances
            .Select(b => (b.PartyId, Net: b.Net * sign))
            .Where(x => x.Net >= 0.005m)
            .Select(o =>
            {
                decimal b0 = 0m, b31 = 0m, b61 = 0m, b90 = 0m;
                var left = o.Net;
                // Example: net 1000, bills newest first of 600 due 10 days ago, 300 due 45 days
                // ago and 500 due 100 days ago. 600 goes to 0-30, 300 to 31-60, then only 100 of
                // the last bill to over 90, leaving nothing.
                foreach (var bill in billsBy.GetValueOrDefault(o.PartyId) ?? new())
                {
                    // Stops once the balance is used up, so older bills beyond that point are
                    // treated as paid.
                    if (left <= 0.005m) break;
                    var take = Math.Min(left, bill.GrandTotal);
                    // Bills with a zero or negative grand total take nothing and are skipped.
                    if (take <= 0m) continue;
                    left -= take;
                    // Age is counted from the due date, which falls back to the bill date when
                    // unset; a bill not yet due has a negative age and lands in 0-30.
                    var age = asOf.DayNumber - bill.Due.DayNumber;
                    if (age <= 30) b0 += take;
                    else if (age <= 60) b31 += take;
                    else if (age <= 90) b61 += take;
                    else b90 += take;
                }
                // Any balance the bills cannot explain, for example one from opening entries, is
                // put into the over-90 bucket.
                if (left > 0.005m) b90 += left;
                return new AgeingRow(o.PartyId, names.GetValueOrDefault(o.PartyId, ""), b0, b31, b61, b90, b0 + b31 + b61 + b90);
            })
            .ToList();
    }

    /// <summary>
    /// Lists stock lots with quantity on hand whose expiry date is on or before the cutoff,
    /// including lots already expired. When `within` is zero or negative the cutoff is today, so
    /// only expired and expiring-today lots appear.
    /// </summary>
    public async Task<IReadOnlyList<ExpiryRow>> ExpiringStockAsync(int within, Guid? warehouseId)
    {
        var nb = await db.NumberingSettings.AsNoTracking().FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("Numbering settings missing.");
        var asOf = BusinessClock.Today(nb.TimeZoneId);
        var cutoff = within > 0 ? asOf.AddDays(within) : asOf;

        // This query and `undatedStores` stay unexecuted and are folded into the batch query as
        // subqueries.
        var stores = InventoryBalance(warehouseId, null, null).Select(b => b.WarehouseId); // tenant-scoped store ids
        var undatedStores = db.WarehouseStocks
            .Where(ws => ws.UnitId == null && (warehouseId == null || ws.WarehouseId == warehouseId.Value))
            .Select(ws => ws.WarehouseId);

        // Lots with no expiry date are excluded; results come soonest-expiry first.
        var rows = await db.StockBatches
            .Where(b => b.QtyBase > 0 && b.ExpiryDate != null && b.ExpiryDate <= cutoff)
            .Where(b => stores.Contains(b.StoreId) || undatedStores.Contains(b.StoreId))
            .OrderBy(b => b.ExpiryDate ?? asOf)
            .Select(b => new
            {
                Id = b.ProductId, b.Product.Name, b.Product.Sku, VariantId = b.VariantId, VariantName = b.Variant != null ? b.Variant.Name : null,
                WarehouseId = b.StoreId, Warehouse = b.Store.Name, b.BatchNo, ExpiryDate = b.ExpiryDate!.Value, b.QtyBase, b.MovingAvgCost,
                LotId = b.Id, b.ReceivedOn
            })
            .ToListAsync();

        return rows.Select(x => {
            // Days to expiry: expiry 3 days ahead gives 3, yesterday gives -1, and a negative
            // value sets the expired flag; the value column is quantity times moving average cost.
            var dos = x.ExpiryDate.DayNumber - asOf.DayNumber;
            return new ExpiryRow(x.Id, x.Name, x.Sku, x.VariantId, x.VariantName, x.WarehouseId, x.Warehouse,
                x.BatchNo ?? "", x.ExpiryDate, x.QtyBase, x.MovingAvgCost, x.QtyBase * x.MovingAvgCost, dos, dos < 0, x.LotId, x.ReceivedOn);
        })
            .ToList();
    }

    /// <summary>
    /// Finds products with stock on hand that have had no sale and no inward movement since
    /// `idleDays` before today, sorted with the longest-unsold first.
    /// </summary>
    public async Task<IReadOnlyList<SlowStockRow>> SlowStockAsync(int idleDays, Guid? warehouseId)
    {
        var nb = await db.NumberingSettings.AsNoTracking().FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("Numbering settings missing.");
        var zone = nb.TimeZoneId;
        var asOf = BusinessClock.Today(zone);
        // Negative idle days are clamped to zero, making the threshold today.
        var idleSince = asOf.AddDays(-Math.Max(0, idleDays));
        var since = new DateTimeOffset(idleSince, default, BusinessClock.Offset(zone)).AddDays(-BusinessClock.BackdatedSaleGraceDays);

        var stores = InventoryBalance(warehouseId, null, null).Select(b => b.WarehouseId);

        // For every product, across all its inventory transactions, takes the latest timestamp of
        // a sale-type movement and of any inward movement; either is null when none exist.
        var activity = await db.Set<TxnInventory>()
            .GroupBy(t => t.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                LastSale = g.Where(t => t.Type == StockMovementType.Sale || t.Type == StockMovementType.CounterSaleReturn || t.Type == StockMovementType.PosTransferOut)
                    .Max(t => (DateTimeOffset?)t.CreatedAt),
                LastIn = g.Where(t => t.Direction == StockDirection.In).Max(t => (DateTimeOffset?)t.CreatedAt)
            })
            .ToDictionaryAsync(x => x.ProductId);

        // Converts a timestamp to its calendar date in the business time zone, so a late-evening
        // sale counts on its local day.
        DateOnly? Day(DateTimeOffset? t) => t is { } value ? DateOnly.FromDateTime(BusinessClock.ToLocal(value, zone).DateTime) : null;

        // Balances are read per warehouse row, so a product held in two stores can appear twice.
        var rows = await db.StockBalances
            .Where(s => s.Qty > 0 && stores.Contains(s.WarehouseId))
            .Select(s => new { s.ProductId, s.Qty, s.Value })
            .ToListAsync();

        // A product qualifies only if both its last sale and its last inward date are on or before
        // the idle threshold; a null date (never sold or never received) does not block it.
        var stock = rows
            .Select(s => {
                activity.TryGetValue(s.ProductId, out var a);
                return new { ProductId = s.ProductId, Qty = s.Qty, Value = s.Value, LastSold = Day(a?.LastSale), LastIn = Day(a?.LastIn) };
            })
            .Where(x => (x.LastSold == null || x.LastSold <= idleSince) && (x.LastIn == null || x.LastIn <= idleSince))
            .ToList();

        var ids = stock.Select(x => x.ProductId).Distinct().ToList();
        var products = await db.Products.Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Sku, Category = p.Category.Name, Unit = p.Unit.Name })
            .ToDictionaryAsync(p => p.Id);

        // Products no longer found in the product table are left out; value is rounded to two
        // places.
        return stock.Where(x => products.ContainsKey(x.ProductId))
            .Select(x => {
                var p = products[x.ProductId];
                // Days since sale is null for products never sold, and the sort treats that as
                // 999999 so those come first.
                return new SlowStockRow(x.ProductId, p.Name, p.Sku, p.Category, p.Unit, x.Qty, Math.Round(x.Value, 2),
                    x.LastSold, x.LastIn, x.LastSold is { } d ? asOf.DayNumber - d.DayNumber : null);
            })
            .OrderByDescending(r => r.DaysSinceSale ?? 999999)
            .ToList();
    }


    /// <summary>
    /// Totals final POS sales in the date range by weekday and local hour. Reversed dates are
    /// swapped, so `from` after `to` still gives the same range.
    /// </summary>
    public async Task<IReadOnlyList<PeakHourRow>> PeakHoursAsync(DateOnly from, DateOnly to, Guid? branchId)
    {
        // Unlike the other reports, missing settings do not throw; the time zone falls back to a
        // fixed default.
        var nb = await db.NumberingSettings.AsNoTracking().FirstOrDefaultAsync();
        var zone = nb?.TimeZoneId ?? "Asia/Kolkata";
        var offset = BusinessClock.Offset(zone);
        var lo = from <= to ? from : to;
        var hi = from <= to ? to : from;

        // Groups in the database by business date and the hour component of `CreatedAt`; with no
        // branch filter every branch is included.
        var rows = await db.PosSales.AsNoTracking()
            .Where(s => s.Status == PosSaleStatus.Final && s.BusinessDate >= lo && s.BusinessDate <= hi)
            .Where(s => branchId == null ? true : (s.BranchId ?? (Guid?)null) == branchId)
            .GroupBy(s => new { s.BusinessDate, Hour = s.CreatedAt.Hour })
            .Select(g => new { Date = g.Key.BusinessDate, g.Key.Hour, Amount = g.Sum(s => s.AmountDue) })
            .ToListAsync();

        // Inclusive day count: a range of the 1st to the 7th gives 7, and the average per slot
        // divides by this whole count rather than by the number of matching weekdays.
        var days = hi.DayNumber - lo.DayNumber + 1;
        // Shifts the stored hour by the zone offset and wraps into 0-23; hour 20 with a +5.5
        // offset gives 49.5 % 24 = 1.5, truncated to hour 1. The weekday comes from the business
        // date, not the shifted hour.
        return rows.GroupBy(g => ((int)g.Date.DayOfWeek, (int)((g.Hour + offset.TotalHours + 24) % 24)))
            .Select(g => new PeakHourRow(g.Key.Item1, g.Key.Item2, g.Sum(s => s.Amount),
                Math.Round(g.Sum(s => s.Amount) / days, 2), g.Select(s => s.Date).Distinct().Count()))
            .OrderBy(r => ((int)r.DayOfWeek + 6) % 7).ThenBy(r => r.Hour)
            .ToList();
    }

    // ---- product performance ------------------------------------------------

    public async Task<IReadOnlyList<ProductPerformanceRow>> ProductPerformanceAsync(DateOnly from, DateOnly to, Guid? branchId)
    {
        // sales net of returns: quantity, revenue and cost of the goods that left
        var soldBy = (await db.Set<TxnInventory>().AsNoTracking()
                .Where(t => t.BusinessDate >= from && t.BusinessDate <= to)
                .Where(t => t.Type == StockMovementType.Sale || t.Type == StockMovementType.CounterSaleReturn)
                .GroupBy(t => new { t.ProductId, t.VariantId })
                .Select(g => new
                {
                    g.Key.ProductId,
                    g.Key.VariantId,
                    Qty = g.Sum(t => t.Direction == StockDirection.Out ? t.Quantity : -t.Quantity),
                    Revenue = g.Sum(t => t.Direction == StockDirection.Out ? t.SaleValue : -t.SaleValue),
                    Cogs = g.Sum(t => t.Direction == StockDirection.Out ? t.Value : -t.Value)
                })
                .ToListAsync())
            .ToDictionary(x => (x.ProductId, x.VariantId));

        // Purchases in the period by product and variant, quantity and value taken as recorded.
        var boughtBy = (await db.Set<TxnInventory>().AsNoTracking()
                .Where(t => t.BusinessDate >= from && t.BusinessDate <= to && t.Type == StockMovementType.Purchase)
                .GroupBy(t => new { t.ProductId, t.VariantId })
                .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(t => t.Quantity), Value = g.Sum(t => t.Value) })
                .ToListAsync())
            .ToDictionary(x => (x.ProductId, x.VariantId));

        // Current stock on hand by product and variant, summed over every warehouse and not
        // limited to the period.
        var stockBy = (await db.StockBalances.AsNoTracking()
                .Where(s => s.Qty > 0)
                .GroupBy(s => new { s.ProductId, s.VariantId })
                .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(s => s.Qty), Value = g.Sum(s => s.Value) })
                .ToListAsync())
            .ToDictionary(x => (x.ProductId, x.VariantId));

        // A product or variant appears if it was sold, bought or held; missing parts are reported
        // as zero.
        var keys = soldBy.Keys.Union(boughtBy.Keys).Union(stockBy.Keys).ToList();
        var productIds = keys.Select(k => k.ProductId).Distinct().ToList();
        var variantIds = keys.Where(k => k.VariantId != null).Select(k => k.VariantId!.Value).Distinct().ToList();

        var names = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.Sku })
            .ToDictionaryAsync(p => p.Id, p => (p.Name, p.Sku));
        var variants = await db.ProductVariants.AsNoTracking().Where(v => variantIds.Contains(v.Id))
            .Select(v => new { v.Id, v.Name, v.Sku })
            .ToDictionaryAsync(v => v.Id, v => (v.Name, v.Sku));

        // These totals feed `Share`, which takes each row's value against the total for its
        // column.
        var totalPurchase = boughtBy.Values.Sum(b => b.Value);
        var totalStock = stockBy.Values.Sum(s => s.Value);

        return keys.Select(key =>
        {
            var (productId, variantId) = key;
            // A product id with no product record is named "(deleted)" with an empty SKU.
            var (name, sku) = names.TryGetValue(productId, out var n) ? n : ("(deleted)", "");
            string? variantName = null;
            // For a known variant the name gets the variant name appended and the SKU is replaced
            // by the variant's own.
            if (variantId is { } vid && variants.TryGetValue(vid, out var v))
            {
                variantName = v.Name;
                name = name + " — " + v.Name;
                sku = v.Sku;
            }
            var sold = soldBy.GetValueOrDefault(key);
            var bought = boughtBy.GetValueOrDefault(key);
            var held = stockBy.GetValueOrDefault(key);
            var revenue = sold?.Revenue ?? 0m;
            var cogs = sold?.Cogs ?? 0m;
            var margin = revenue - cogs;
            // Margin percent is margin over revenue: revenue 200 and cost 150 give 25.00; with no
            // positive revenue it is zero.
            return new ProductPerformanceRow(productId, name, sku, sold?.Qty ?? 0m, revenue, cogs, margin,
                revenue > 0m ? Math.Round(margin / revenue * 100, 2) : 0m, variantId, variantName,
                bought?.Qty ?? 0m, bought?.Value ?? 0m, Share(bought?.Value ?? 0m, totalPurchase),
                held?.Qty ?? 0m, held?.Value ?? 0m, Share(held?.Value ?? 0m, totalStock));
        }).ToList();
    }


    /// <summary>
    /// Lists POS shifts in scope for the business-date range with their final-sale bill counts and
    /// totals, newest shift first.
    /// </summary>
    public async Task<IReadOnlyList<ShiftReportRow>> ShiftReportAsync(DateOnly from, DateOnly to, Guid? branchId, Guid? counterId)
    {
        var nb = await db.NumberingSettings.AsNoTracking().FirstOrDefaultAsync();
        var zone = nb?.TimeZoneId ?? "Asia/Kolkata";
        // Day boundaries are midnight in the business zone; `toUtc` is the midnight after `to`, so
        // a single-day range spans one full local day.
        var fromUtc = new DateTimeOffset(from, default, BusinessClock.Offset(zone));
        var toUtc = new DateTimeOffset(to.AddDays(1), default, BusinessClock.Offset(zone));

        // A shift is kept if it started before the end of the range and, when closed, closed on or
        // after the start; a still-open shift must itself have started within the range. At most
        // 500 of the newest are taken.
        var shiftIds = await db.PosShifts.TenantShifts(branchId, counterId).AsNoTracking()
            .Where(s => s.StartedAt < toUtc && (s.ClosedAt == null ? s.StartedAt >= fromUtc : s.ClosedAt >= fromUtc))
            .OrderByDescending(s => s.StartedAt).Select(s => s.Id).Take(500).ToListAsync();
        // Returning early avoids running the remaining lookups with an empty id list.
        if (shiftIds.Count == 0) return [];
        var shifts = await db.PosShifts.AsNoTracking().Where(s => shiftIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id);
        var counterIds = shifts.Values.Select(s => s.CounterId).Distinct().ToList();
        var counters = await db.PosCounters.AsNoTracking().Where(c => counterIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.BranchId, c.TenantId }).ToListAsync();
        var tenantBranchIds = await db.Branches.AsNoTracking().Select(b => new { b.Id, b.Name, b.TenantId }).ToListAsync();
        // Only final sales linked to one of the chosen shifts are counted; shifts with none show
        // zero bills and zero amount.
        var sales = await db.PosSales.AsNoTracking()
            .Where(s => s.Status == PosSaleStatus.Final && s.ShiftId != null && shiftIds.Contains(s.ShiftId.Value))
            .GroupBy(s => s.ShiftId!.Value)
            .Select(g => new { ShiftId = g.Key, Bills = g.Count(), Amount = g.Sum(s => s.AmountDue) })
            .ToDictionaryAsync(x => x.ShiftId);
        var counterMap = counters.ToDictionary(c => c.Id);
        var branchName = tenantBranchIds.ToDictionary(b => b.Id, b => b.Name);

        // Walking `shiftIds` rather than the dictionary keeps the newest-first order from the
        // query.
        var rows = shiftIds.Where(id => shifts.ContainsKey(id)).Select(id => {
            var s = shifts[id];
            var sale = sales.GetValueOrDefault(id);
            var counter = counterMap.GetValueOrDefault(s.CounterId);
            // A shift without a branch, or with an unknown branch, shows "—"; an unknown counter
            // shows its id; a missing cash variance shows zero.
            return new ShiftReportRow(id, s.BranchId,
                s.BranchId != null && branchName.TryGetValue(s.BranchId.Value, out var name) ? name : "—",
                counter?.Name ?? s.CounterId.ToString(),
                s.StartedAt, s.ClosedAt, s.OpeningCash, sale?.Bills ?? 0, sale?.Amount ?? 0m,
                s.ClosingCashCounted, s.CashVariance ?? 0, s.Note);
        }).ToList();
        return rows;
    }

}
