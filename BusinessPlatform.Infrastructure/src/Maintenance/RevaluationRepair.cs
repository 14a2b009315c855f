/*
 * Repairs, for one product in one business, the effects of a stock revaluation keyed at a wrong
 * unit cost. RunAsync pins the tenant, opens a DI scope and runs RepairAsync in a transaction,
 * then turns its Result into exit code 0 or 1. RepairAsync first moves positive revaluation gains
 * to Opening Balance Equity. It then restates COGS on non-draft, non-cancelled sales invoice
 * lines, posting a balancing journal against that equity account. Finally it resets the unit cost
 * on the matching sale stock movements. When apply is false it only logs what it would change.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Maintenance;

/// <summary>
/// One-time repair for a stock revaluation done with the WRONG cost, whose
/// value already flowed into sales.
///
/// It fixes, for one product:
///   • the revaluation gain — moved to Opening Balance Equity;
///   • every completed sale → COGS to the right cost + a correcting journal;
///   • the sale stock movements still carrying the old cost.
/// </summary>
public static class RevaluationRepair
{
    /// <summary>
    /// Prefix of every correction memo posted here; step 1 searches existing memos for it so a
    /// rerun skips gains already reclassified.
    /// </summary>
    private const string Marker = "Correction of ";

    /// <summary>
    /// cost is the correct unit cost per base unit; every change is only logged unless apply is
    /// true.
    /// </summary>
    public static async Task<int> RunAsync(
        IServiceProvider root, Guid businessId, Guid productId, decimal cost,
        bool apply, TextWriter log, CancellationToken ct = default)
    {
        // Pin to the one tenant — otherwise the global filters match nothing.
        using var _ = TenantOverride.Begin(businessId);
        using var scope = root.CreateScope();
        var db      = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var journal = scope.ServiceProvider.GetRequiredService<IJournalService>();

        log.WriteLine($"Revaluation repair — {(apply ? "APPLY" : "DRY RUN (nothing is written)")} — cost {cost:N2}");

        // RepairAsync runs through UnitOfWork.InTransactionAsync on the same db; a failure Result
        // from any of its steps is turned into exit code 1 below.
        var result = await UnitOfWork.InTransactionAsync(db, async t =>
            await RepairAsync(db, journal, businessId, productId, cost, apply, log, t), ct);

        if (result.IsFailure) { log.WriteLine("FAILED: " + result.Error.Message); return 1; }
        return 0;
    }

    private static async Task<BusinessPlatform.Application.Common.Result> RepairAsync(
        AppDbContext db, IJournalService journal, Guid businessId, Guid productId, decimal cost,
        bool apply, TextWriter log, CancellationToken ct)
    {
        if (cost <= 0)
            return BusinessPlatform.Application.Common.Result.Failure(
                BusinessPlatform.Application.Common.Error.Validation("Cost must be positive."));

        // Query filters are bypassed here, so the explicit BusinessId condition is what keeps the
        // lookup inside the pinned business.
        var product = await db.Products.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == productId && p.BusinessId == businessId, ct);
        if (product is null)
            return BusinessPlatform.Application.Common.Result.Failure(
                BusinessPlatform.Application.Common.Error.NotFound("Product not found in this business."));

        log.WriteLine($"Product: {product.Name} ({product.Sku})");

        // ── accounts ───────────────────────────────────────────────────
        await journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
        var gainAccount      = await journal.ResolveControlAccountAsync(ControlAccountType.InventoryRevaluationGain, ct);
        var obe              = await journal.ResolveControlAccountAsync(ControlAccountType.OpeningBalanceEquity, ct);
        var cogsAccount      = await journal.ResolveControlAccountAsync(ControlAccountType.Cogs, ct);

        // ── 1. the revaluation gain ─────────────────────────────────────
        var memo = "Stock revaluation — " + product.Name;
        // Revaluation entries are matched by exact memo text built from the product's current
        // name. Gain is each entry's net credit on the gain account, so entries with zero or net
        // debit there are skipped by the loop below.
        var gains = await db.JournalEntries.AsNoTracking()
            .Where(j => j.Source == JournalSource.Manual && !j.IsReversal
                        && j.Memo == memo)
            .Select(j => new
            {
                j.Id, j.Number, j.Date,
                Gain = j.Lines.Where(l => l.AccountId == gainAccount).Sum(l => l.Credit - l.Debit),
            })
            .ToListAsync(ct);

        var done = await db.JournalEntries.AsNoTracking()
            .Where(j => j.Memo != null && j.Memo.StartsWith(Marker))
            .Select(j => j.Memo)
            .ToListAsync(ct);

        foreach (var g in gains.Where(g => g.Gain > 0))
        {
            var tag = Marker + g.Number;
            // A correction memo is "Correction of " plus the entry number plus text, so a prefix
            // match on the tag detects an earlier run.
            if (done.Any(m => m.StartsWith(tag)))
            {
                log.WriteLine($"  gain {g.Number}: already reclassified");
                continue;
            }

            log.WriteLine($"  gain {g.Number} ({g.Date}) ৳{g.Gain:N2}: move 4940 → Opening Balance Equity");

            if (apply)
            {
                // Posted at the original entry's date, with the gain account in the first amount
                // column and OBE in the second, mirroring the net credit measured above.
                var r = await journal.PostAsync(g.Date, JournalSource.Manual, null, null,
                    tag + ": cost was a keying error, not a trading gain",
                    new[]
                    {
                        new JournalLineInput(gainAccount, g.Gain, 0, null, "Revaluation gain reversed"),
                        new JournalLineInput(obe,         0, g.Gain, null, "Cost entry correction"),
                    }, ct);
                if (r.IsFailure) return BusinessPlatform.Application.Common.Result.Failure(r.Error);
            }
        }

        // ── 2. restate COGS on the completed sales ──────────────────────
        var lines = await db.SalesInvoiceLines
            .Where(l => l.ProductId == productId
                     && l.ConsignmentLotId == null
                     && l.SalesInvoice.Status != DocumentStatus.Cancelled
                     && l.SalesInvoice.Status != DocumentStatus.Draft)
            .Include(l => l.SalesInvoice)
            .OrderBy(l => l.SalesInvoice.Date)
            .ToListAsync(ct);

        // These lines are tracked, so the COGS and invoice edits below are written by the final
        // SaveChangesAsync.
        foreach (var x in lines)
        {
            // Example: qty 3 at cost 12.5 gives 37.5000; with a stored COGS of 45, delta is -7.5,
            // so OBE is debited 7.5 and COGS credited 7.5. A line already at the correct cost has
            // delta 0 and is skipped, so a rerun after apply posts nothing here.
            var correct = Math.Round(x.QtyBase * cost, 4, MidpointRounding.AwayFromZero);
            var delta   = correct - x.CogsAmount;
            if (delta == 0) continue;

            log.WriteLine($"  sale {x.SalesInvoice.Number} ({x.SalesInvoice.Date}) qty {x.QtyBase:0.##}: COGS {x.CogsAmount:N2} → {correct:N2} ({delta:+0.00;-0.00})");

            if (!apply) continue;

            x.CogsAmount               = correct;
            // The invoice total shifts by the same amount as the line; several lines of one
            // invoice each add their own delta.
            x.SalesInvoice.CogsTotal  += delta;

            // The sign of delta chooses which account takes each side, so both amounts passed are
            // always positive.
            var r = await journal.PostAsync(x.SalesInvoice.Date, JournalSource.Manual, null, null,
                Marker + x.SalesInvoice.Number + ": cost of goods restated (cost entry was wrong)",
                delta > 0
                    ? [new JournalLineInput(cogsAccount, delta, 0, null, "Cost of goods restated"),
                       new JournalLineInput(obe, 0, delta, null, "Cost entry correction")]
                    : [new JournalLineInput(obe, -delta, 0, null, "Cost entry correction"),
                       new JournalLineInput(cogsAccount, 0, -delta, null, "Cost of goods restated")],
                ct);
            if (r.IsFailure) return BusinessPlatform.Application.Common.Result.Failure(r.Error);
        }

        // ── 3. sale movements still carrying the old cost ───────────────
        var fixedLines = lines
            .Where(l => Math.Round(l.QtyBase * cost, 4, MidpointRounding.AwayFromZero) == l.CogsAmount || apply)
            .Select(l => l.Id)
            .ToList();

        // With apply, every loaded line counts, since step 2 has just corrected them all. In a dry
        // run only lines whose COGS already equals the correct amount are included, so the logged
        // count covers only those. Only movements whose UnitCost differs from cost are loaded.
        var stock = await db.StockMovements
            .Where(m => m.MovementType == StockMovementType.Sale
                     && m.SourceLineId != null && fixedLines.Contains(m.SourceLineId.Value)
                     && m.UnitCost != cost)
            .ToListAsync(ct);

        log.WriteLine($"  stock movements of those sales still at the old cost: {stock.Count}");
        if (apply)
            foreach (var m in stock) m.UnitCost = cost;

        // Saves the tracked COGS, invoice total and unit cost edits; a dry run skips this, so
        // those edits are never written.
        if (apply) await db.SaveChangesAsync(ct);
        return BusinessPlatform.Application.Common.Result.Success();
    }
}
