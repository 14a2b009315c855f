using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Tracks each IMEI / serial number of a serialised item end to end — received in stock, sold, returned,
/// damaged, sent to a supplier, parked in another store. The ledger itself is <c>product_serials</c>; a unit
/// that carries an IMEI AND a serial number keeps both on the same row.
/// </summary>
internal static class SerialLedger
{
    // Longest IMEI / serial accepted.
    public const int MaxLength = 80;

    // One unit may carry two numbers (IMEI + serial number), joined here.
    public const string Sep = " / ";

    // ---------------------------------------------------------------------
    // Normalising input.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Split whatever the user typed into individual entries. Order is preserved and duplicates are folded,
    /// so the same number pasted or scanned twice is one unit, not two.
    /// </summary>
    public static List<string> Split(string? serials)
    {
        // Blank or whitespace-only input yields an empty list, never a list holding one empty
        // entry.
        if (string.IsNullOrWhiteSpace(serials)) return new List<string>();
        // Entries are normalised before Distinct, so "abc" and " ABC " fold into one unit. Order
        // follows first appearance.
        return serials
            .Split(new[] { ',', '\n', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Norm)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Trim and upper-case. Scanners and keyboards often disagree on case, and finding the same IMEI under two
    /// spellings would orphan both.
    /// </summary>
    public static string Norm(string? serial) => (serial ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Split one entry into its two possible numbers. <c>"IMEI / Serial"</c> → ("IMEI", "SERIAL"); an entry
    /// with no separator is one number on its own. An empty second half is returned as null.
    /// </summary>
    public static (string Primary, string? Second) Pair(string entry)
    {
        // Only the exact " / " counts as a separator. "A/B" with no spaces stays one number,
        // "A/B".
        var cut = entry.IndexOf(Sep, StringComparison.Ordinal);
        if (cut < 0) return (Norm(entry), null);
        var second = Norm(entry[(cut + Sep.Length)..]);
        return (Norm(entry[..cut]), second.Length == 0 ? null : second);
    }

    /// <summary>The first — normally IMEI — half of an entry. Always upper case and trimmed.</summary>
    public static string Primary(string entry) => Pair(entry).Primary;

    /// <summary>
    /// Rebuilds an entry in one fixed shape, so "a  /  b " and "A / B" compare equal downstream. A
    /// blank second half drops the separator.
    /// </summary>
    private static string Canon(string entry)
    {
        var (a, b) = Pair(entry);
        return b is null ? a : a + Sep + b;
    }

    /// <summary>
    /// Cap, clean and validate once per item line at whichever boundary it comes from. Returns normalised
    /// entries. Fails if any first number is blank, any number is unreasonably long, a number is repeated
    /// within the list, or there are more numbers than units (a 3-unit line takes at most 3 of them).
    /// </summary>
    public static Result<List<string>> Clean(IEnumerable<string> serials, decimal qtyBase, string productName)
    {
        // Entries that are blank after cleaning are dropped silently rather than failing the line.
        var list = (serials ?? Array.Empty<string>()).Select(Canon).Where(s => s.Length > 0).ToList();
        if (list.Count == 0) return Result.Success(list);

        var pairs = list.Select(Pair).ToList();

        // A pair with nothing on the left ("/ BBB") is a first number gone, not a unit with a blank IMEI.
        if (pairs.Any(p => p.Primary.Length == 0))
            return Result.Failure<List<string>>(Error.Validation($"{productName}: the first IMEI / serial of a unit can't be blank."));

        // The length cap applies to each half on its own, so a pair may be up to 2 × MaxLength
        // plus the separator.
        if (pairs.Any(p => p.Primary.Length > MaxLength || (p.Second?.Length ?? 0) > MaxLength))
            return Result.Failure<List<string>>(Error.Validation($"An IMEI / serial can be at most {MaxLength} characters."));

        // The same number twice on one line — as a first or a second number — is rejected instead of merged.
        var collision = pairs.Select(p => p.Primary).Concat(pairs.Where(p => p.Second is not null).Select(p => p.Second!))
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        // Matching ignores case, and a number used as one unit's first half and another's second
        // half also collides.
        if (collision is not null)
            return Result.Failure<List<string>>(Error.Validation($"IMEI / serial {collision.Key} is typed twice for {productName}."));

        // Math.Abs lets negative lines (returns, write-offs) pass. A -3 line still accepts up to 3
        // numbers; fewer numbers than units is allowed.
        if (list.Count > Math.Abs(qtyBase))
            return Result.Failure<List<string>>(Error.Validation($"{productName}: {list.Count} IMEI / serial numbers for {Math.Abs(qtyBase):0.##} units — one number per unit."));

        return Result.Success(list);
    }

    // ---------------------------------------------------------------------
    // One lookup of the existing rows, shared by every ledger movement.
    // Rows are matched on their primary number.
    // ---------------------------------------------------------------------

    private static Task<List<ProductSerial>> RowsAsync(AppDbContext db, Guid productId, List<string> serials, CancellationToken ct)
    {
        var keys = serials.Select(Primary).ToList();
        // The stored number is upper-cased in SQL and compared with keys already upper-cased by
        // Norm, so rows saved in any case still match.
        return db.ProductSerials.Where(x => x.ProductId == productId && keys.Contains(x.Serial.ToUpper())).ToListAsync(ct);
    }

    /// <summary>
    /// For each typed entry, the number this item actually holds against it. An entry whose first number is
    /// stored as a unit's SECOND number is replaced by that unit's primary number, so the movement lands on
    /// the existing row instead of creating a second one. Entries matching a primary number, or nothing at
    /// all, are returned unchanged.
    /// </summary>
    public static async Task<List<string>> ResolveAsync(AppDbContext db, Guid productId, IReadOnlyList<string> entries, CancellationToken ct)
    {
        if (entries.Count == 0) return new List<string>();
        // Only the first half of each entry is looked up. It is tried against both the stored
        // primary and the stored second number.
        var keys = entries.Select(Primary).ToList();
        var hits = await db.ProductSerials.AsNoTracking()
            .Where(x => x.ProductId == productId && (keys.Contains(x.Serial.ToUpper())
                || (x.Serial2 != null && keys.Contains(x.Serial2.ToUpper()))))
            .Select(x => new { x.Serial, x.Serial2 })
            .ToListAsync(ct);
        return entries.Select(e =>
        {
            var (serial, _) = Pair(e);
            // A match on a primary number wins, even when another row also holds the same number
            // as its second.
            if (hits.Any(h => string.Equals(h.Serial, serial, StringComparison.OrdinalIgnoreCase))) return e;
            var hit = hits.FirstOrDefault(h => h.Serial2 != null
                && string.Equals(h.Serial2, serial, StringComparison.OrdinalIgnoreCase));
            // The replacement is the bare stored primary, so a typed second half of this entry is
            // dropped here.
            return hit is null ? e : hit.Serial;
        }).ToList();
    }

    /// <summary>
    /// Fails if the second number of any typed pair already belongs to a different unit of the same item —
    /// either as its first number or as its second.
    /// </summary>
    private static async Task<Result> CheckSecondAsync(AppDbContext db, Guid productId, IReadOnlyList<(string Serial, string? Serial2)> pairs, IReadOnlyList<ProductSerial> mine, CancellationToken ct)
    {
        var wants = pairs.Where(p => p.Serial2 is not null).ToList();
        if (wants.Count == 0) return Result.Success();

        // Only typed second halves are checked. Pairs without one pass untouched.
        var keys = wants.Select(w => w.Serial2!).ToList();
        var taken = await db.ProductSerials.AsNoTracking()
            .Where(x => x.ProductId == productId
                && (keys.Contains(x.Serial.ToUpper())
                    || (x.Serial2 != null && keys.Contains(x.Serial2.ToUpper()))))
            .Select(x => new { x.Serial, x.Serial2 })
            .ToListAsync(ct);

        foreach (var (serial, serial2) in wants)
        {
            // A unit whose second number already equals the typed one is accepted when its primary
            // matches the typed primary, so re-entering a known pair is not a conflict.
            var hit = taken.FirstOrDefault(o =>
                string.Equals(o.Serial, serial2, StringComparison.OrdinalIgnoreCase)
                || (o.Serial2 != null && string.Equals(o.Serial2, serial2, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(o.Serial, serial, StringComparison.OrdinalIgnoreCase)));
            if (hit is not null)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial2} already belongs to another unit of this item."));
        }
        return Result.Success();
    }

    private static Result ApplySecond(ProductSerial row, string? serial2)
    {
        // A null second number never clears one already stored.
        if (serial2 is null) return Result.Success();
        // An existing second number is never overwritten with a different one. Only an empty slot,
        // or the same value in another case, is accepted.
        if (row.Serial2 is not null && !string.Equals(row.Serial2, serial2, StringComparison.OrdinalIgnoreCase))
            return Result.Failure(Error.Conflict($"{row.Serial} is recorded with second number {row.Serial2}, not {serial2}."));
        row.Serial2 = serial2;
        return Result.Success();
    }

    /// <summary>
    /// Cost of the units being sold, but only when every typed number matches a tracked unit that is in stock,
    /// HAS a cost and does not sit in another store/variant. Any miss returns null and the caller keeps its
    /// average cost.
    /// </summary>
    public static async Task<decimal?> SpecificCostAsync(AppDbContext db, Guid productId, Guid? variantId, Guid? warehouseId, IReadOnlyList<string> entries, decimal qtyBase, CancellationToken ct)
    {
        // Only a line with exactly one number per unit can be costed unit by unit.
        if (entries.Count == 0 || Math.Abs(Math.Abs(qtyBase) - entries.Count) > 0.000001m) return null;

        // A scanned second number would otherwise never match the ledger row it belongs to.
        var resolved = await ResolveAsync(db, productId, entries, ct);
        // After resolving, every entry holds a primary, so matching on Serial below is enough.
        var rows = await RowsAsync(db, productId, resolved, ct);
        decimal sum = 0;
        // Two typed entries that resolve to the same row (for example a unit's IMEI and its serial
        // number) would otherwise cost that unit twice. Add fails on the repeat, so null is
        // returned.
        var used = new HashSet<Guid>();

        foreach (var entry in resolved)
        {
            var key = Primary(entry);
            var r = rows.FirstOrDefault(x => string.Equals(x.Serial, key, StringComparison.OrdinalIgnoreCase));
            // A unit without a cost makes the whole line fall back to average cost. Costs are
            // never partly mixed.
            if (r is null || r.Status != SerialStatus.InStock || r.UnitCost is not { } cost || !used.Add(r.Id)) return null;
            // A row with no store or no variant recorded is accepted against any store or variant.
            // Only a recorded, different value rejects it.
            if (warehouseId is { } w && r.WarehouseId is { } rw && rw != w) return null;
            if (variantId is { } v && r.VariantId is { } rv && rv != v) return null;
            sum += cost;
        }

        // Example: 100.12345 + 50.5 = 150.62345, rounded to 150.6235.
        return decimal.Round(sum, 4, MidpointRounding.AwayFromZero);
    }

    // ---------------------------------------------------------------------
    // Receiving units into stock — used by purchases, opening stock and positive adjustments.
    // Each received unit takes the given variant, store, cost and source documents.
    // ---------------------------------------------------------------------
    public static async Task<Result> ReceiveAsync(AppDbContext db, Guid productId, Guid? variantId, Guid? warehouseId,
        List<string> serials, DateOnly date, Guid? purchaseId, Guid? adjustmentId, CancellationToken ct,
        decimal? unitCost = null)
    {
        if (serials.Count == 0) return Result.Success();
        var pairs = serials.Select(Pair).ToList();

        // Existing rows are looked up on the first half only. A unit typed by its second number is
        // not resolved here.
        var rows = await RowsAsync(db, productId, serials, ct);
        // Any one unit already in stock fails the whole receipt before anything is changed.
        var inStock = rows.FirstOrDefault(r => r.Status == SerialStatus.InStock);
        if (inStock is not null)
            return Result.Failure(Error.Conflict($"IMEI / serial {inStock.Serial} is already in stock."));

        var cc = await CheckSecondAsync(db, productId, pairs, rows, ct);
        if (cc.IsFailure) return cc;

        foreach (var (serial, serial2) in pairs)
        {
            // A row that is sold, returned or written off is reused and put back in stock, so each
            // number keeps one row per product.
            var row = rows.FirstOrDefault(r => string.Equals(r.Serial, serial, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                row = new ProductSerial { ProductId = productId, Serial = serial };
                db.ProductSerials.Add(row);
            }
            var second = ApplySecond(row, serial2);
            if (second.IsFailure) return second;
            // With no cost given, any earlier cost is cleared rather than kept.
            row.UnitCost = unitCost is { } c ? decimal.Round(c, 4, MidpointRounding.AwayFromZero) : null;
            row.VariantId = variantId;
            row.WarehouseId = warehouseId;
            row.Status = SerialStatus.InStock;
            row.ReceivedOn = date;
            row.PurchaseId = purchaseId;
            row.AdjustmentId = adjustmentId;
            // Clearing the invoice link keeps a re-received unit from still looking sold on its
            // old invoice.
            row.SalesInvoiceId = null;
            row.SalesInvoiceLineId = null;
        }
        return Result.Success();
    }

    /// <summary>Pull units out of stock by writing them off — shrinkage posts negative adjustments, and a unit
    /// left InStock would keep showing as sellable.</summary>
    public static async Task<Result> WriteOffAsync(AppDbContext db, Guid productId, List<string> serials, Guid adjustmentId, CancellationToken ct)
    {
        if (serials.Count == 0) return Result.Success();
        // A written-off unit typed by its second number would never match the row it belongs to.
        serials = await ResolveAsync(db, productId, serials, ct);
        var rows = await RowsAsync(db, productId, serials, ct);
        // Resolution has already replaced second numbers, so only the first half is compared.
        foreach (var serial in serials.Select(Primary))
        {
            // Only a unit in stock can be written off. Anything else fails and stops at that
            // entry; units handled before it stay changed in the context.
            var row = rows.FirstOrDefault(r => string.Equals(r.Serial, serial, StringComparison.OrdinalIgnoreCase) && r.Status == SerialStatus.InStock);
            if (row is null)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial} is not in stock."));
            // WrittenOff is the status UndoAdjustmentAsync and SellAsync look for; AdjustmentId ties
            // the write-off back to this adjustment.
            row.Status = SerialStatus.WrittenOff;
            row.AdjustmentId = adjustmentId;
        }
        return Result.Success();
    }

    /// <summary>
    /// Commission units to a sales-invoice line. Every unknown number becomes its own unit; a number that's
    /// already sold on another invoice, written off, returned to a supplier, in transit, owned by another
    /// variant or sitting in another store fails.
    /// On a replay (<paramref name="replay"/>) those checks are skipped and the units are taken as they are.
    /// </summary>
    public static async Task<Result> SellAsync(AppDbContext db, Guid productId, Guid? variantId, List<string> serials,
        Guid invoiceId, Guid lineId, DateOnly date, bool replay, CancellationToken ct, Guid? warehouseId = null)
    {
        if (serials.Count == 0) return Result.Success();
        // A pair sold from ANY of its numbers must come back as the same unit it was received as.
        serials = await ResolveAsync(db, productId, serials, ct);
        var pairs = serials.Select(Pair).ToList();
        var rows = await RowsAsync(db, productId, serials, ct);

        var cc = await CheckSecondAsync(db, productId, pairs, rows, ct);
        if (cc.IsFailure) return cc;

        foreach (var (serial, serial2) in pairs)
        {
            var row = rows.FirstOrDefault(r => string.Equals(r.Serial, serial, StringComparison.OrdinalIgnoreCase));
            // A unit already sold on this same invoice passes, so saving the invoice again does
            // not fail on its own units.
            if (row is not null && row.Status == SerialStatus.Sold && row.SalesInvoiceId != invoiceId && !replay)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial} is already sold."));
            if (row is not null && row.Status == SerialStatus.WrittenOff && !replay)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial} was written off (damaged / lost), so it can't be sold. Undo the write-off first."));
            if (row is not null && row.Status == SerialStatus.ReturnedToSupplier && !replay)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial} was sent back to the supplier, so it can't be sold."));
            if (row is not null && row.Status == SerialStatus.InTransit && !replay)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial} is on its way to another store (transfer not received yet)."));
            // A unit with no recorded store, or a sale with no store given, skips the store check.
            if (row is not null && row.Status == SerialStatus.InStock && row.WarehouseId is { } rw && warehouseId is { } w && rw != w && !replay)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial} is in another store. Transfer it here first."));
            if (row is not null && row.VariantId is { } rv && variantId is { } lv && rv != lv && !replay)
                return Result.Failure(Error.Conflict($"IMEI / serial {serial} belongs to another variant of this item."));

            if (row is null)
            {
                // A sold number never seen before becomes a new row, dated by the sale, with no
                // cost.
                row = new ProductSerial { ProductId = productId, Serial = serial, ReceivedOn = date };
                db.ProductSerials.Add(row);
            }

            var second = ApplySecond(row, serial2);
            if (second.IsFailure) return second;
            // A variant already recorded on the unit is kept. Only a missing one is filled from
            // the line.
            row.VariantId ??= variantId;
            row.Status = SerialStatus.Sold;
            row.SalesInvoiceId = invoiceId;
            row.SalesInvoiceLineId = lineId;
        }
        return Result.Success();
    }

    /// <summary>
    /// Free units commissioned to an invoice. When <paramref name="only"/> is given, only those (matched on
    /// either number) are freed.
    /// <para>
    /// When the units come back through a sales return, a unit with no cost of its own inherits its invoice
    /// line's cost per unit (COGS ÷ quantity); lines without a positive quantity are skipped.
    /// </para>
    /// <para>
    /// Units named in <paramref name="damaged"/> come back as damaged, the rest as in stock. A returned unit
    /// keeps its invoice line and records the return (and the receiving store, when given); otherwise the
    /// line link is cleared too.
    /// </para>
    /// </summary>
    public static async Task UnsellAsync(AppDbContext db, Guid invoiceId, IReadOnlyCollection<string>? only, CancellationToken ct,
        Guid? salesReturnId = null, Guid? warehouseId = null, IReadOnlyCollection<string>? damaged = null)
    {
        // Only units still Sold on this invoice are loaded. Units already returned or moved on are
        // left alone.
        var freed = await db.ProductSerials.Where(x => x.SalesInvoiceId == invoiceId && x.Status == SerialStatus.Sold).ToListAsync(ct);

        // Line costs are read only for a sales return and only for units that have no cost.
        var lineIds = salesReturnId is null ? new List<Guid>()
            : freed.Where(r => r.UnitCost is null && r.SalesInvoiceLineId is not null).Select(r => r.SalesInvoiceLineId!.Value).Distinct().ToList();
        var unitCost = lineIds.Count == 0
            ? new Dictionary<Guid, (decimal CogsAmount, decimal QtyBase)>()
            : await db.SalesInvoiceLines.AsNoTracking()
                .Where(l => lineIds.Contains(l.Id) && l.QtyBase > 0)
                .Select(l => new { l.Id, l.CogsAmount, l.QtyBase })
                .ToDictionaryAsync(l => l.Id, l => (l.CogsAmount, l.QtyBase), ct);

        // The filter "only" matches on either number of a unit, so a return may name a unit by its
        // IMEI or its serial.
        foreach (var r in freed.Where(r => only is null || only.Contains(r.Serial, StringComparer.OrdinalIgnoreCase)
            || (r.Serial2 != null && only.Contains(r.Serial2, StringComparer.OrdinalIgnoreCase))))
        {
            // Example: a line with COGS 300.00 over 3 units gives each uncosted unit 100.0000. A
            // unit that already has a cost keeps it.
            if (r.UnitCost is null && r.SalesInvoiceLineId is { } lid && unitCost.TryGetValue(lid, out var u))
                r.UnitCost = decimal.Round(u.CogsAmount / u.QtyBase, 4, MidpointRounding.AwayFromZero);
            // The damaged list is matched on the primary number only.
            r.Status = damaged is not null && damaged.Contains(r.Serial, StringComparer.OrdinalIgnoreCase)
                ? SerialStatus.WrittenOff : SerialStatus.InStock;
            r.SalesInvoiceId = null;
            // A unit that came back carries SalesReturnId, so the return stays provable while the unit is back
            // on the shelf; cancelling the return clears this again.
            if (salesReturnId is not null)
            {
                r.SalesReturnId = salesReturnId;
                // A return with no store given leaves the unit's recorded store unchanged.
                if (warehouseId is not null) r.WarehouseId = warehouseId;
            }
            else r.SalesInvoiceLineId = null;
        }
    }

    /// <summary>
    /// Cancel a sales return — every unit it brought back is sold again on the same invoice.
    /// <para>
    /// Only units that are still that return's — in stock in <paramref name="warehouseId"/> or damaged — can go
    /// back onto the invoice. If any has since been sold on, sent to a supplier or moved, the cancellation fails.
    /// </para>
    /// </summary>
    public static async Task<Result> UndoReturnAsync(AppDbContext db, Guid salesReturnId, Guid invoiceId, Guid warehouseId, CancellationToken ct)
    {
        var rows = await db.ProductSerials.Where(x => x.SalesReturnId == salesReturnId).ToListAsync(ct);
        // The && operators bind tighter than ||. A unit blocks cancellation when it is neither in
        // stock nor damaged, or when it is in stock in a different recorded store. An in-stock
        // unit with no store passes.
        var taken = rows.FirstOrDefault(r => r.Status != SerialStatus.InStock && r.Status != SerialStatus.WrittenOff
            || r.Status == SerialStatus.InStock && r.WarehouseId is { } w && w != warehouseId);
        if (taken is not null)
            return Result.Failure(Error.Conflict($"IMEI / serial {taken.Serial} from this return has been sold or sent on since, so the return can't be cancelled."));
        foreach (var r in rows)
        {
            // Damaged units also go back to Sold, so the invoice gets back exactly what the return
            // took.
            r.Status = SerialStatus.Sold;
            r.SalesInvoiceId = invoiceId;
            r.SalesReturnId = null;
        }
        return Result.Success();
    }

    /// <summary>Delete the still-in-stock units created by a purchase; units already sold or moved are left alone.</summary>
    public static async Task UnreceivePurchaseAsync(AppDbContext db, Guid purchaseId, CancellationToken ct)
    {
        // Only in-stock units are removed. Sold or moved units keep their row and their
        // PurchaseId.
        var rows = await db.ProductSerials.Where(x => x.PurchaseId == purchaseId && x.Status == SerialStatus.InStock).ToListAsync(ct);
        db.ProductSerials.RemoveRange(rows);
    }

    /// <summary>Remove an adjustment's serial units — created-only ones are deleted, damaged ones are restored.</summary>
    public static async Task UndoAdjustmentAsync(AppDbContext db, Guid adjustmentId, CancellationToken ct)
    {
        var rows = await db.ProductSerials.Where(x => x.AdjustmentId == adjustmentId).ToListAsync(ct);
        foreach (var r in rows)
        {
            // An in-stock unit under an adjustment was created by it and is deleted. A damaged one
            // was written off by it and goes back in stock. Other statuses are left alone.
            if (r.Status == SerialStatus.InStock) db.ProductSerials.Remove(r);
            else if (r.Status == SerialStatus.WrittenOff) { r.Status = SerialStatus.InStock; r.AdjustmentId = null; }
        }
    }

    /// <summary>
    /// The serials held by an invoice (still sold on it) or, without an invoice, by a purchase (still in
    /// stock), grouped by product AND variant and queued in serial order.
    /// </summary>
    public static async Task<Dictionary<(Guid ProductId, Guid? VariantId), Queue<string>>> HeldByAsync(AppDbContext db, Guid? invoiceId, Guid? purchaseId, CancellationToken ct)
    {
        // With an invoice, the purchase id is ignored. Without one, rows still in stock under the
        // purchase are returned.
        var rows = await db.ProductSerials.AsNoTracking()
            .Where(x => invoiceId != null
                ? x.SalesInvoiceId == invoiceId && x.Status == SerialStatus.Sold
                : x.PurchaseId == purchaseId && x.Status == SerialStatus.InStock)
            .OrderBy(x => x.Serial)
            .Select(x => new { x.ProductId, x.VariantId, x.Serial })
            .ToListAsync(ct);

        // Units with no variant form their own (product, null) group. They are not shared with
        // variant groups.
        return rows.GroupBy(r => (r.ProductId, r.VariantId)).ToDictionary(
            g => g.Key, g => new Queue<string>(g.Select(r => r.Serial)));
    }

    /// <summary>
    /// Up to <paramref name="units"/> of the serials held for this product/variant in the pool above, taken
    /// in queue order and removed from the pool.
    /// </summary>
    public static List<string> Take(Dictionary<(Guid ProductId, Guid? VariantId), Queue<string>> pool, Guid productId, Guid? variantId, decimal units)
    {
        var taken = new List<string>();
        // A product/variant with nothing held gives an empty list rather than failing.
        if (!pool.TryGetValue((productId, variantId), out var queue)) return taken;
        // Fractional and negative quantities take whole units only. Example: -2.7 takes at most 2
        // serials.
        var cap = (int)Math.Floor(Math.Abs(units));
        while (taken.Count < cap && queue.Count > 0) taken.Add(queue.Dequeue());
        return taken;
    }

    /// <summary>
    /// The in-stock units a movement of <paramref name="units"/> removes from shelf `<paramref name="warehouseId"/>`:
    /// every NAMED serial must be on that shelf (naming one that isn't is an error, never a guess), and any
    /// that aren't named are taken only when the shelf leaves no choice — otherwise the user is asked to
    /// pick the numbers.
    /// </summary>
    private static async Task<Result<List<ProductSerial>>> PickLeavingAsync(AppDbContext db, Guid productId, Guid? variantId, Guid warehouseId,
        List<string> named, decimal units, string productName, CancellationToken ct)
    {
        // Units with no recorded variant or store count as being on any shelf of the product.
        var shelf = await db.ProductSerials.Where(x => x.ProductId == productId && x.Status == SerialStatus.InStock
            && (variantId == null || x.VariantId == null || x.VariantId == variantId) && (x.WarehouseId == null || x.WarehouseId == warehouseId)).ToListAsync(ct);
        // Entities already tracked by this context come back with their unsaved in-memory state.
        // This second pass drops units that an earlier step in the same unit of work has already
        // moved or sold.
        shelf = shelf.Where(x => x.Status == SerialStatus.InStock && (x.WarehouseId == null || x.WarehouseId == warehouseId)).ToList();
        if (shelf.Count == 0)
        {
            return named.Count == 0 ? Result.Success(new List<ProductSerial>())
                : Result.Failure<List<ProductSerial>>(Error.Conflict($"IMEI / serial {named[0]} is not in stock here."));
        }

        // Scanned second halves must resolve before matching: a pair's second number is not an unknown unit.
        var picked = new List<ProductSerial>();
        // Only primaries remain after this, matching how shelf rows are compared below.
        named = (await ResolveAsync(db, productId, named, ct)).Select(Primary).ToList();

        foreach (var serial in named)
        {
            var row = shelf.FirstOrDefault(r => string.Equals(r.Serial, serial, StringComparison.OrdinalIgnoreCase));
            if (row is null)
                return Result.Failure<List<ProductSerial>>(Error.Conflict($"IMEI / serial {serial} is not in stock here."));
            picked.Add(row);
            // Taking a row off the shelf list stops a number named twice from being picked twice.
            // The second naming fails as not in stock here.
            shelf.Remove(row);
        }

        // A fractional quantity rounds down: 2.5 units with 1 named leaves 1 unnamed.
        var unnamed = Math.Floor(units) - named.Count;
        if (unnamed <= 0 || shelf.Count == 0) return Result.Success(picked);

        // Stock in the balance that carries no tracked number covers the unnamed units first.
        var balance = (await db.StockBalances.AsNoTracking()
                .Where(b => b.ProductId == productId && b.WarehouseId == warehouseId
                    && (variantId == null || b.VariantId == variantId))
                .SumAsync(b => (decimal?)b.QtyBase, ct))
            .GetValueOrDefault();
        // Untracked stock is the whole-unit balance minus every tracked unit, whether picked or
        // still on the shelf. Example: balance 5, 2 left on the shelf and 1 picked, so 2 untracked
        // units are free.
        var free = Math.Max(0m, Math.Floor(balance) - shelf.Count - picked.Count);
        // Continuing the example: 4 units leaving with 1 named leaves 3 unnamed. 2 come from
        // untracked stock and 1 is owed.
        var owed = unnamed - free;
        if (owed <= 0) return Result.Success(picked);
        // If fewer are owed than tracked units remain, the choice is ambiguous and the user must
        // name them. When they are equal or more, every remaining tracked unit goes.
        if (owed < shelf.Count) return Result.Failure<List<ProductSerial>>(Error.Validation($"Which IMEI / serial of '{productName}' is going? Choose the numbers on the line."));
        // The whole shelf is taken even when it holds fewer units than are owed. The shortfall is
        // left to the balance.
        picked.AddRange(shelf);
        return Result.Success(picked);
    }

    /// <summary>Cost of the picked numbers, when the list and the quantity leaving actually match — the same test
    /// <see cref="SpecificCostAsync"/> applies, minus the "must still be for sale" part (these are leaving on
    /// purpose). Returns null rather than guess when any unit has no recorded cost.</summary>
    private static decimal? SpecificValue(IReadOnlyList<ProductSerial> picked, decimal units)
        => picked.Count > 0 && Math.Abs(Math.Abs(units) - picked.Count) <= 0.000001m && picked.All(r => r.UnitCost.HasValue)
            ? decimal.Round(picked.Sum(r => r.UnitCost!.Value), 4, MidpointRounding.AwayFromZero)
            : null;

    // ---------------------------------------------------------------------
    // Sent back to a supplier.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Pull serials out of shelf <paramref name="warehouseId"/> for the supplier return
    /// <paramref name="purchaseReturnId"/>. Named numbers must be on the shelf; unnamed units are picked
    /// only where the shelf leaves no choice. Returns the specific cost of the units when it is known.
    /// </summary>
    public static async Task<Result<decimal?>> ReturnToSupplierAsync(AppDbContext db, Guid productId, Guid? variantId, Guid warehouseId, List<string> named, decimal units, Guid purchaseReturnId, string productName, CancellationToken ct)
    {
        var picked = await PickLeavingAsync(db, productId, variantId, warehouseId, named, units, productName, ct);
        // On failure, no unit has been changed.
        if (picked.IsFailure) return Result.Failure<decimal?>(picked.Error);

        foreach (var row in picked.Value)
        {
            row.Status = SerialStatus.ReturnedToSupplier;
            row.PurchaseReturnId = purchaseReturnId;
        }
        // Units already flagged Returned keep that status even when no cost can be given back.
        return Result.Success(SpecificValue(picked.Value, units));
    }

    /// <summary>Undo a supplier return — every unit it sent back returns to stock.</summary>
    public static async Task UndoReturnToSupplierAsync(AppDbContext db, Guid purchaseReturnId, CancellationToken ct)
    {
        // Only units still Returned under this return come back. One put back in stock some other
        // way is not touched.
        var rows = await db.ProductSerials.Where(x => x.PurchaseReturnId == purchaseReturnId && x.Status == SerialStatus.ReturnedToSupplier).ToListAsync(ct);
        foreach (var r in rows) { r.Status = SerialStatus.InStock; r.PurchaseReturnId = null; }
    }

    // ---------------------------------------------------------------------
    // Moving between stores — the unit is in transit between the two, not counted anywhere in between.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Pull serials out of shelf <paramref name="from"/> for transfer <paramref name="transferId"/>. With
    /// <paramref name="inTransit"/> they go InTransit until the transfer is received; without, they're
    /// reassigned straight to <paramref name="to"/>. Unnamed units are picked the same way as for a supplier
    /// return. Returns the specific cost of the units when it is known.
    /// </summary>
    public static async Task<Result<decimal?>> TransferAsync(AppDbContext db, Guid productId, Guid? variantId, Guid from, Guid to, List<string> named, decimal units, Guid transferId, string productName, CancellationToken ct, bool inTransit = true)
    {
        var picked = await PickLeavingAsync(db, productId, variantId, from, named, units, productName, ct);
        if (picked.IsFailure) return Result.Failure<decimal?>(picked.Error);

        foreach (var row in picked.Value)
        {
            row.TransferId = transferId;
            // In transit, the unit keeps its origin store until received.
            if (inTransit) row.Status = SerialStatus.InTransit;
            else row.WarehouseId = to;
        }
        return Result.Success(SpecificValue(picked.Value, units));
    }

    /// <summary>Receive a transfer on the destination side — InTransit units up to the arrived quantity land on
    /// shelf <paramref name="to"/>; the rest are written off as damaged.</summary>
    public static async Task ReceiveTransferAsync(AppDbContext db, Guid transferId, Guid to, IReadOnlyDictionary<(Guid ProductId, Guid? VariantId), decimal> arrived, CancellationToken ct)
    {
        var rows = await db.ProductSerials.Where(x => x.TransferId == transferId && x.Status == SerialStatus.InTransit).OrderBy(x => x.Serial).ToListAsync(ct);
        // What a product-wide arrival still has left for the product's next variant group.
        var productWideLeft = new Dictionary<Guid, int>();
        foreach (var grp in rows.GroupBy(r => (r.ProductId, r.VariantId)))
        {
            // When the exact (product, variant) key is missing, arrivals for every variant of the
            // product are summed, once: the variant groups share that count. The floor turns 2.5
            // arrived into 2 intact units.
            var exact = arrived.TryGetValue(grp.Key, out var a);
            var intact = exact ? (int)Math.Floor(a)
                : productWideLeft.TryGetValue(grp.Key.ProductId, out var left) ? left
                : (int)Math.Floor(arrived.Where(kv => kv.Key.ProductId == grp.Key.ProductId).Sum(kv => kv.Value));
            foreach (var row in grp)
            {
                // Units are taken in serial order. Example: 3 in transit with 2 arrived puts the
                // two lowest numbers on the shelf and marks the third damaged.
                if (intact-- > 0) { row.Status = SerialStatus.InStock; row.WarehouseId = to; }
                else row.Status = SerialStatus.WrittenOff;
            }
            if (!exact) productWideLeft[grp.Key.ProductId] = Math.Max(0, intact);
        }
    }

    /// <summary>Undo sent-out transfer units back onto <paramref name="from"/>.</summary>
    public static async Task UndoTransferAsync(AppDbContext db, Guid transferId, Guid from, CancellationToken ct)
    {
        var rows = await db.ProductSerials
            .Where(x => x.TransferId == transferId && x.Status == SerialStatus.InTransit).ToListAsync(ct);
        // The origin store is set explicitly, since a direct transfer never went InTransit and is
        // not undone here.
        foreach (var r in rows) { r.Status = SerialStatus.InStock; r.WarehouseId = from; r.TransferId = null; }
    }

    /// <summary>Mark a unit as handed to a customer without an invoice line, so the shelf stops selling it.
    /// Fails when the unit isn't in stock, is in another store or belongs to another variant.</summary>
    public static async Task<Result> GiveAwayAsync(AppDbContext db, Guid productId, Guid? variantId, Guid warehouseId, string entry, CancellationToken ct)
    {
        var key = Primary(entry);
        // Only the first half is looked up. A number typed as a unit's second number is not found.
        var row = await db.ProductSerials.FirstOrDefaultAsync(x => x.ProductId == productId && x.Serial.ToUpper() == key, ct);
        if (row is null || row.Status != SerialStatus.InStock)
            return Result.Failure(Error.Conflict($"IMEI / serial {key} is not in stock."));
        if (row.WarehouseId is { } rw && rw != warehouseId)
            return Result.Failure(Error.Conflict($"IMEI / serial {key} is in another store."));
        if (row.VariantId is { } rv && variantId is { } v && rv != v)
            return Result.Failure(Error.Conflict($"IMEI / serial {key} belongs to another variant of this item."));
        row.Status = SerialStatus.Sold;
        // A Sold unit with no invoice is the mark TakeBackFromCustomerAsync looks for.
        row.SalesInvoiceId = null;
        row.SalesInvoiceLineId = null;
        return Result.Success();
    }

    /// <summary>Put a unit handed to a customer without an invoice back into stock; it keeps its store, or takes
    /// <paramref name="warehouseId"/> when none was recorded.</summary>
    public static async Task TakeBackFromCustomerAsync(AppDbContext db, Guid productId, string serial, Guid warehouseId, CancellationToken ct)
    {
        var key = Norm(serial);
        var row = await db.ProductSerials
            .FirstOrDefaultAsync(x => x.ProductId == productId && x.Serial.ToUpper() == key && x.Status == SerialStatus.Sold && x.SalesInvoiceId == null, ct);
        // An unknown or already-returned number is ignored, not treated as an error.
        if (row is null) return;
        row.Status = SerialStatus.InStock;
        row.WarehouseId ??= warehouseId;
    }

    /// <summary>Undo a receipt by removing the still-in-stock unit it created — a unit that has since been sold
    /// or moved is not deleted.</summary>
    public static async Task<Result> RemoveReceivedAsync(AppDbContext db, Guid productId, string serial, CancellationToken ct)
    {
        var key = Norm(serial);
        var row = await db.ProductSerials.FirstOrDefaultAsync(x => x.ProductId == productId && x.Serial.ToUpper() == key, ct);
        // A receipt for a number that has no row counts as already undone.
        if (row is null) return Result.Success();
        if (row.Status != SerialStatus.InStock)
            return Result.Failure(Error.Conflict($"IMEI / serial {row.Serial} has been sold or moved since it came in, so its receipt can't be undone."));
        db.ProductSerials.Remove(row);
        return Result.Success();
    }

    /// <summary>The numbers physically in stock, in a stable order. A unit taken in with both an IMEI and a
    /// serial number shows both, joined, so what the cashier picks is the same thing that was written down.</summary>
    public static Task<List<string>> InStockAsync(AppDbContext db, Guid productId, Guid? variantId, Guid? warehouseId, CancellationToken ct)
        => db.ProductSerials.AsNoTracking()
            .Where(x => x.ProductId == productId && x.Status == SerialStatus.InStock
                && (variantId == null || x.VariantId == variantId)
                && (warehouseId == null || x.WarehouseId == null || x.WarehouseId == warehouseId))
            .OrderBy(x => x.ReceivedOn).ThenBy(x => x.Serial)
            .Select(x => x.Serial2 == null ? x.Serial : x.Serial + Sep + x.Serial2)
            .Take(500)
            .ToListAsync(ct);
}
