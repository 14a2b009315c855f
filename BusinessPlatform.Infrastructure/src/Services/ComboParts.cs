using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Component handling for combo stock. Three roles a component row can play:
/// belongs to a pinned variant, names a parent variant, or belongs to any
/// variant of its product ("open"). The open kind is resolved when stock is
/// sold, read back when a sale is cancelled, and stamps each sale row with the
/// component the combo bundled.
/// </summary>
internal static class ComboParts
{
    // "Who sells what" is authored on the variant, so a combo's open components
    // need every one of their product's variants to be one thing. If their
    // prices could disagree the combo could not be: what a till sells must be
    // resolved to an exact price (the ledger's constraint), and a price shared
    // by no one leaves the combo unsellable with no row left to blame.
    //
    // A component that chose its variant is left alone - it is its own line.
    // A combo with no variants is left alone - nothing is some other combo's
    // problem.

    /// <summary>Which of these product ids are variant products in the current business.</summary>
    public static async Task<HashSet<Guid>> VariantProductsAsync(
        AppDbContext db, IEnumerable<Guid> productIds, CancellationToken ct)
    {
        // Empty input returns an empty set without querying. Duplicates are removed before they
        // reach the IN list.
        var ids = productIds.Distinct().ToList();
        if (ids.Count == 0) return [];

        // Query filters are bypassed, so the business is filtered here by hand. Without that line,
        // other businesses' products would match.
        return (await db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.BusinessId == db.CurrentBusinessId && ids.Contains(p.Id) && p.HasVariants)
            .Select(p => p.Id).ToListAsync(ct)).ToHashSet();
    }

    /// <summary>True when the component names a whole variant product and not one of its variants.</summary>
    public static bool IsOpen(ComboComponent c, IReadOnlySet<Guid> variantProducts) =>
        c.ComponentVariantId is null && variantProducts.Contains(c.ComponentProductId);

    /// <summary>
    /// Chosen up front so a till can ask what to charge and then cook without
    /// waiting on the operator in between. When the combo no longer prices, the
    /// price the ring-in was shown has to answer for it.
    /// </summary>
    public static async Task<Error?> AnyVariantRefusalAsync(
        AppDbContext db, Guid productId, string productName, decimal salePrice, CancellationToken ct)
    {
        // A variant with no override sells at the sale price, so overridden and plain variants are
        // compared on one footing. Distinct runs in the query, so the list holds only distinct
        // prices.
        var prices = await db.ProductVariants.AsNoTracking()
            .Where(v => v.ProductId == productId && v.IsActive)
            .Select(v => v.PriceOverride ?? salePrice).Distinct().ToListAsync(ct);

        // A variant product with no active variant cannot issue stock through a combo at all.
        if (prices.Count == 0)
            return Error.Validation(
                $"'{productName}' has no active variant to put in a combo.");
        if (prices.Count > 1)
            return Error.Validation(
                $"The variants of '{productName}' sell at different prices, so the combo must name the variant. " +
                "Add the exact variant instead of the product.");
        return null;
    }

    /// <summary>
    /// For combos that have just named this product's variants. A combo that still
    /// chooses goes through <see cref="AnyVariantRefusalAsync"/>.
    /// </summary>
    public static async Task<Error?> OnePriceRefusalAsync(
        AppDbContext db, Guid productId, string productName,
        IEnumerable<decimal> activeVariantPrices, CancellationToken ct)
    {
        // Fewer than two distinct prices leaves nothing to refuse. Take(2) stops once a second
        // price is seen, so the whole sequence is not enumerated.
        if (activeVariantPrices.Distinct().Take(2).Count() < 2) return null;

        // Only components with no variant count, because a pinned component has its own price.
        // Three names are enough for the message, and sorting keeps them stable.
        var comboNames = await db.ComboComponents.AsNoTracking()
            .Join(db.Products.AsNoTracking(),
                  c => c.ComboProductId, p => p.Id, (c, p) => new { c, p })
            .Where(x => x.c.ComponentProductId == productId && x.c.ComponentVariantId == null)
            .Select(x => x.p.Name).Distinct().OrderBy(n => n).Take(3)
            .ToListAsync(ct);
        // No combo uses this product open, so its variants may differ in price.
        if (comboNames.Count == 0) return null;

        var list = string.Join(", ", comboNames.Select(n => $"'{n}'"));
        return Error.Validation(
            $"'{productName}' is in combo {list} with the variant chosen at the till, " +
            "so all its variants must stay at one price. Give every variant the same price, " +
            "or open the combo and name the exact variants.");
    }

    /// <summary>
    /// Sells <paramref name="combos"/> of a combo against a stock snapshot, filling
    /// its open components from the fullest variants first and spreading what is
    /// left when the till got ahead of the scanner.
    /// </summary>
    /// <remarks>
    /// <paramref name="picked"/> are variants the clerk chose, when the combo is not
    /// deterministic. What must be right about them is who issues the stock and at
    /// what cost. A variant of the wrong product would pass the deducting query's
    /// product filter both times and double the stock out under the combo's name,
    /// and an unknown or deleted one would deduct nothing and cook free.
    /// </remarks>
    public static async Task<Result<List<(Guid VariantId, decimal Qty)>>> ResolveVariantsAsync(
        AppDbContext db, Guid productId, IReadOnlyList<(Guid VariantId, decimal? Qty)> picked,
        Guid warehouseId, decimal combos, decimal perCombo,
        string comboName, CancellationToken ct,
        Dictionary<Guid, List<Guid>>? variantsSeen = null,
        DateOnly? saleDate = null, bool allowShort = false)
    {
        // Reconciling one invoice resolves the combo's open components once per
        // line, and the variant list never changes between them.
        if (variantsSeen is null ||
            !variantsSeen.TryGetValue(productId, out var variants))
        {
            // Only active variants are loaded, so a picked variant that is inactive or belongs to
            // another product fails the check below.
            variants = await db.ProductVariants.AsNoTracking()
                .Where(v => v.ProductId == productId && v.IsActive)
                .Select(v => v.Id).ToListAsync(ct);
            // TryAdd keeps whichever list was stored first for the product.
            variantsSeen?.TryAdd(productId, variants);
        }

        // Where nothing was chosen - a till keying the bundle in full, a recipe, a
        // scanner - a variant product still issues out of a variant: the one that
        // actually has the stock, fullest first so the combo cooks from one. That is
        // the whole reason the combos need variants on this machine: the recipe
        // names the product, not the size that is in stock.
        if (picked.Count == 0)
        {
            var onHandVariant = await db.StockBalances
                .Where(s => s.ProductId == productId && s.WarehouseId == warehouseId
                         && s.VariantId != null && s.QtyBase > 0)
                .ToListAsync(ct);
            var given = new List<(Guid VariantId, decimal Qty)>();
            // goes counts combos still to cover, not packs.
            var goes = combos;
            foreach (var s in onHandVariant
                .Where(s => variants.Contains(s.VariantId!.Value))
                .Where(s => saleDate is null || !LotOrder.IsExpired(s, saleDate.Value))
                .GroupBy(s => s.VariantId!.Value)
                .Select(g => new { VariantId = g.Key, Qty = g.Sum(x => x.QtyBase) })
                .OrderByDescending(s => s.Qty)
                .ThenBy(s => s.VariantId))
            {
                // The loop stops once the combos are covered, so emptier variants are never
                // touched.
                if (goes <= 0) break;

                // One pack of a variant is this many combos, so the quantity taken from
                // it is packs and not combos. Whole packs when whole combos are sold,
                // because the quantity is a whole number by then and a pack is not
                // divisible.
                var fits = perCombo > 0 ? s.Qty / perCombo : 0m;
                // fits is how many combos this variant can cover on its own. Example: 7 on hand at
                // 2 per combo fits 3.5; a sale of 5 whole combos takes 3 and leaves 2 for the next
                // variant. A fractional sale takes the fractional fit as it is.
                var take = Math.Min(goes, goes == Math.Floor(goes) ? Math.Floor(fits) : fits);
                // A variant too small for one whole combo is skipped rather than stopping the
                // loop, so a fuller variant further down can still be used.
                if (take <= 0) continue;
                given.Add((s.VariantId, take));
                goes -= take;
            }

            // Whichever variant has the most left; spreading one pack's worth across
            // several would turn it into several nearly empty ones.
            if (goes > 0 && allowShort && variants.Count > 0)
            {
                // given is in fullest-first order, so given[0] is the variant with the most left.
                // With nothing given, the lowest id keeps the choice the same on every run.
                var receiver = given.Count > 0 ? given[0].VariantId
                    : variants.OrderBy(id => id).First();

                given.Add((receiver, goes));
                // The receiver may already be in given. Merging keeps one entry per variant, with
                // its quantities summed.
                given = given.GroupBy(g => g.VariantId)
                    .Select(g => (g.Key, g.Sum(x => x.Qty)))
                    .ToList();
                goes = 0;
            }
            else if (goes > 0)
            {
                var name = await db.Products.AsNoTracking()
                    .Where(p => p.Id == productId).Select(p => p.Name)
                    .FirstOrDefaultAsync(ct);

                return Error.Conflict(
                    $"Cannot sell combo '{comboName}': not enough '{name}' in stock in any variant.");
            }
            return Result.Success(given);
        }

        // Every row still in the basket is one combo being cooked, so every entry must
        // account for all of them. Checking each one alone caught "the total is wrong"
        // and nothing about entries agreeing with one another.
        if (picked.Any(p => !variants.Contains(p.VariantId)))
            return Error.Validation(
                $"A variant chosen for combo '{comboName}' was not found or is no longer sold.");

        // A variant named twice would cook the same size more than once under a single
        // combo row, and unlike mixing sizes there is no til that could mean this: the
        // two entries are the same variant, so the operator is told there is a gap in
        // the combo when really there is a mistake in the entry.
        if (picked.Any(p => p.Qty <= 0) ||
            picked.Select(p => p.VariantId).Distinct().Count() != picked.Count)
            return Error.Validation(
                $"The variants chosen for combo '{comboName}' are not valid.");

        // A null quantity stands for every combo on the row. The sum check below then refuses it
        // when it is paired with any other entry.
        var chosen = picked.Select(p => (p.VariantId, Qty: p.Qty ?? combos)).ToList();

        // When whole combos are sold, every size moves in whole units.
        //
        // What cannot move is half a pack of one size and that standing in for part of
        // another - that would cook something the clerk never scanned.
        if (combos == Math.Floor(combos) &&
            chosen.Any(p => p.Qty != Math.Floor(p.Qty)))
            return Error.Validation(
                $"Choose a whole number of each variant for combo '{comboName}'.");

        // The picked quantities must sum exactly to combos. Decimal equality is exact, so 0.3333
        // three times does not cover 1.
        if (chosen.Sum(p => p.Qty) != combos)
            return Error.Validation(
                $"The variants chosen for combo '{comboName}' cover " +
                $"{chosen.Sum(p => p.Qty):0.####} of {combos:0.####}. Choose a variant for each one.");

        return Result.Success(chosen);
    }

    /// <summary>
    /// What has come back of each component of each combo on this invoice, by combo,
    /// product and variant: the component rows a live return of the invoice put back
    /// under its combo lines (the mirror of <see cref="IssuedAsync"/>).
    /// </summary>
    public static async Task<Dictionary<(Guid Combo, Guid ProductId, Guid? VariantId), decimal>> ReturnedAsync(
        AppDbContext db, Guid invoiceId, CancellationToken ct)
    {
        // Query filters are bypassed, so returns are matched only by invoice id.
        var rows = await db.StockMovements.IgnoreQueryFilters().AsNoTracking()
            .Join(db.SalesReturnLines.IgnoreQueryFilters().AsNoTracking(),
                m => m.SourceLineId, l => (Guid?)l.Id, (m, l) => new { m, l })
            .Join(db.SalesReturns.IgnoreQueryFilters().AsNoTracking(),
                x => x.l.SalesReturnId, r => r.Id, (x, r) => new { x.m, x.l, r })
            .Where(x => x.r.SalesInvoiceId == invoiceId && x.r.Status != DocumentStatus.Cancelled
                        && x.m.SourceDocumentId == x.r.Id
                        && x.m.MovementType == StockMovementType.SaleReturn
                        && x.m.ProductId != x.l.ProductId)
            .GroupBy(x => new { Combo = x.l.ProductId, x.m.ProductId, x.m.VariantId })
            .Select(g => new { g.Key.Combo, g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.m.QtyBaseDelta) })
            .ToListAsync(ct);

        // The grouping makes each key unique, so ToDictionary cannot throw on a duplicate.
        return rows.ToDictionary(r => (r.Combo, r.ProductId, r.VariantId), r => r.Qty);
    }

    /// <summary>
    /// Where a combo draws from when nothing was picked: stock moves in whole
    /// sizes, and most stock is sized. The fullest variant of the combo first
    /// keeps one combo cooking from one size; only what none of them can spare
    /// alone spills across.
    /// </summary>
    public static Dictionary<ValueTuple<Guid, Guid?>, decimal> WithAnyVariant(
        Dictionary<ValueTuple<Guid, Guid?>, decimal> onHand)
    {
        // The opening-only row is one of these keys too: it counts a sale covered
        // but cannot itself furnish it, so it must not win the fullest slot.
        foreach (var g in onHand
            .Where(kv => kv.Key.Item2 is not null)
            .GroupBy(kv => kv.Key.Item1)
            .ToList())
        {
            // Only fills the product-wide key when it is missing or not positive, and it uses the
            // fullest single variant, not the sum. Example: variants holding 4 and 6 give 6,
            // because one combo cooks from one size.
            if (onHand.GetValueOrDefault((g.Key, (Guid?)null)) <= 0)
                onHand[(g.Key, (Guid?)null)] = g.Max(kv => kv.Value);
        }
        return onHand;
    }

    /// <summary>
    /// How much of each component each combo line on an invoice issued, and at
    /// what unit cost.
    /// </summary>
    internal record ComboIssue(Guid LineId, int LineNo, Guid Combo, Guid ProductId,
        Guid? VariantId, decimal Qty, decimal Value);

    /// <summary>
    /// What one combo add cost out of one lot: matched to the add line by product
    /// and the bundled variant.
    /// </summary>
    internal sealed record ComboLotIssue(Guid LineId, Guid Combo, Guid ProductId,
        Guid? VariantId, string BatchNo, DateOnly ReceivedOn, DateOnly? ExpiryDate,
        decimal Qty, decimal Cost);

    /// <summary>
    /// The lots every combo add on this invoice is filled from: one row per
    /// combo line, component and lot.
    /// </summary>
    public static async Task<List<ComboLotIssue>> IssuedLotsAsync(
        AppDbContext db, Guid invoiceId, CancellationToken ct) =>
        (await db.StockMovements.AsNoTracking()
            .Join(db.SalesInvoiceLines.AsNoTracking(),
                m => m.SourceLineId, l => (Guid?)l.Id,
                (m, l) => new { m, l })
            .Where(x => x.m.SourceDocumentId == invoiceId
                        && x.m.MovementType == StockMovementType.Sale
                        && x.m.QtyBaseDelta < 0
                        && x.l.SalesInvoiceId == invoiceId
                        && x.m.ProductId != x.l.ProductId)
            .GroupBy(x => new
            {
                LineId = x.l.Id, Combo = x.l.ProductId,
                x.m.ProductId, x.m.VariantId,
                x.m.BatchNo, x.m.ReceivedOn, x.m.ExpiryDate
            }, x => x.m)
            .Select(g => new
            {
                g.Key.LineId, g.Key.Combo, g.Key.ProductId, g.Key.VariantId,
                g.Key.BatchNo, g.Key.ReceivedOn, g.Key.ExpiryDate,
                Qty = g.Sum(m => -m.QtyBaseDelta),
                Cost = g.Sum(m => -m.QtyBaseDelta * m.UnitCost)
            })
            .ToListAsync(ct))
            .Select(r => new ComboLotIssue(r.LineId, r.Combo, r.ProductId, r.VariantId,
                r.BatchNo ?? "", r.ReceivedOn, r.ExpiryDate, r.Qty, r.Cost))
            .ToList();

    /// <summary>
    /// Unlike IssuedLotsAsync, this keeps positive combo-add movements too, so each group is a net
    /// issue. Groups that net to zero or less are dropped, which also keeps Value / Qty from
    /// dividing by zero. Value becomes a unit cost, for example 30 over 4 gives 7.5. The product
    /// check drops the combo's own movement on its line.
    /// </summary>
    public static async Task<List<ComboIssue>> IssuedAsync(
        AppDbContext db, Guid invoiceId, CancellationToken ct) =>
        (await db.StockMovements.AsNoTracking()
            .Join(db.SalesInvoiceLines.AsNoTracking(),
                m => m.SourceLineId, l => (Guid?)l.Id,
                (m, l) => new { m, l })
            .Where(x => x.m.SourceDocumentId == invoiceId
                        && x.m.MovementType == StockMovementType.Sale
                        && x.l.SalesInvoiceId == invoiceId
                        && x.m.ProductId != x.l.ProductId)
            .GroupBy(x => new { LineId = x.l.Id, x.l.LineNo, Combo = x.l.ProductId, x.m.ProductId, x.m.VariantId },
                x => x.m)
            .Select(g => new
            {
                g.Key.LineId, g.Key.LineNo, g.Key.Combo, g.Key.ProductId, g.Key.VariantId,
                Qty = g.Sum(m => -m.QtyBaseDelta),
                Value = g.Sum(m => -m.QtyBaseDelta * m.UnitCost)
            })
            .ToListAsync(ct))
            .Where(r => r.Qty > 0)
            .OrderBy(r => r.LineNo).ThenBy(r => r.ProductId).ThenBy(r => r.VariantId)
            .Select(r => new ComboIssue(r.LineId, r.LineNo, r.Combo, r.ProductId,
                r.VariantId, r.Qty, r.Value / r.Qty))
            .ToList();
}
