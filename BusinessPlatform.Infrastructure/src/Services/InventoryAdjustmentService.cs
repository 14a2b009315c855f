/*
 * Records stock adjustments, their reversals, their reclassification as opening stock, and stock
 * revaluations. Stock moves through the inventory service and value is booked through the journal
 * service. CreateAsync checks the input and numbers the document. It then sends each gain line to
 * ApplyAsync and each loss line to IssueLotsAsync, and writes back onto the line the quantity and
 * cost that actually moved. PostAsync then books those stored lines, and one SaveChangesAsync ends
 * the work. ReverseAsync and ReclassifyAsOpeningAsync take the document lock and set the branch
 * access's PostingBranchId before they post. The two revaluation paths share PlanAsync:
 * RevalueBulkAsync restates the layers and posts one voucher per product, while
 * PreviewRevalueBulkAsync works out the same changes from the balances without writing anything.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Stock adjustments and revaluations. An adjustment is one confirmed document of signed lines in
/// one warehouse: a gain is received at its given cost (else the current average), a loss is issued
/// from the lots FIFO (expired lots first for an Expiry write-off) at their cost. Its value is
/// booked against the account of its reason. A reversal is a second adjustment with the opposite
/// lines, linked both ways; nothing is deleted. A revaluation restates the on-hand layers at a new
/// unit cost and books the difference.
/// </summary>
public sealed class InventoryAdjustmentService(
    AppDbContext db,
    IInventoryService inventory,
    IJournalService journal,
    INumberingService numbering,
    IBranchAccess branch) : IInventoryAdjustmentService
{
    /// <summary>
    /// Caps both the lines of one adjustment in CreateAsync and the rows of one revaluation in
    /// PlanAsync.
    /// </summary>
    private const int MaxLines = 500;
    /// <summary>
    /// Starts the journal memo of every adjustment posting and of a reclassification, so all of
    /// them share one recognisable prefix.
    /// </summary>
    private const string MemoPrefix = "Stock adjustment ";

    /// <summary>
    /// Filters, counts and pages the adjustments first, adding per-row aggregates. It then runs
    /// three batched lookups for linked document numbers, first product names and creator names, so
    /// there is no query per row.
    /// </summary>
    public async Task<PagedResult<AdjustmentListItem>> ListAsync(PageRequest page, CancellationToken ct, AdjustmentReason? reason = null)
    {
        // Drafts never appear in the list, but cancelled adjustments do.
        var q = db.StockAdjustments.AsNoTracking().Where(a => a.Status != DocumentStatus.Draft);
        if (reason is { } r) q = q.Where(a => a.Reason == r);
        if (page.From is { } from) q = q.Where(a => a.Date >= from);
        if (page.To is { } to) q = q.Where(a => a.Date <= to);
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // The backslash is escaped first, so the escapes added for % and _ are not doubled.
            // Example: the search "a_b" becomes "%a\_b%", so the underscore matches only itself.
            // The backslash is passed to ILike as the escape character.
            var like = "%" + page.Search.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // A row matches on its number, its note, or the name of any product on its lines.
            q = q.Where(a => EF.Functions.ILike(a.Number, like, "\\")
                             || (a.Note != null && EF.Functions.ILike(a.Note, like, "\\"))
                             || a.Lines.Any(l => db.Products.Any(p => p.Id == l.ProductId && EF.Functions.ILike(p.Name, like, "\\"))));
        }
        // The total is counted on the filtered query before Skip and Take, so it covers every
        // match and not just this page.
        var total = await q.CountAsync(ct);
        // Newest date first, with creation time breaking ties. Value is the signed sum of quantity
        // times cost, so an adjustment that is mostly loss comes out negative. First is the
        // product of the earliest-created line.
        var rows = await q.OrderByDescending(a => a.Date).ThenByDescending(a => a.CreatedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(a => new
            {
                a.Id, a.Number, a.WarehouseId, a.Date, a.Reason, a.Note, a.CreatedAtUtc, a.CreatedByUserId,
                a.ReversedByAdjustmentId, a.ReversesAdjustmentId,
                LineCount = a.Lines.Count,
                Qty = a.Lines.Sum(l => l.QtyBaseDelta),
                Value = a.Lines.Sum(l => l.QtyBaseDelta * l.UnitCost),
                Products = a.Lines.Select(l => l.ProductId).Distinct().Count(),
                First = a.Lines.OrderBy(l => l.CreatedAtUtc).Select(l => (Guid?)l.ProductId).FirstOrDefault(),
            })
            .ToListAsync(ct);

        // Collects the ids of the documents this page reverses or is reversed by, so their numbers
        // come back in one query.
        var links = rows.SelectMany(x => new[] { x.ReversedByAdjustmentId, x.ReversesAdjustmentId }).OfType<Guid>().Distinct().ToList();
        var numbers = await db.StockAdjustments.AsNoTracking().Where(a => links.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Number, ct);
        var productIds = rows.Select(x => x.First).OfType<Guid>().Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // A creator is named through the employee linked to that user id. A creator with no such
        // employee gets a null name.
        var userIds = rows.Select(x => x.CreatedByUserId).Distinct().ToList();
        var users = await db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId != null && userIds.Contains(e.AegisUserId.Value))
            .Select(e => new { Id = e.AegisUserId!.Value, e.FullName })
            .ToListAsync(ct);
        // Returns null when there is no link or when the linked number was not loaded.
        string? Num(Guid? id) => id is { } x ? numbers.GetValueOrDefault(x) : null;

        // The extra-products count is the distinct products less the one named, floored at zero so
        // an adjustment with no lines shows 0 and not -1. Example: 3 distinct products give the
        // first name plus 2.
        return new PagedResult<AdjustmentListItem>(rows.Select(x => new AdjustmentListItem(
                x.Id, x.Number, x.WarehouseId, x.Date, x.Reason, x.LineCount, x.Qty, Money.ToPoisha(x.Value), x.Note,
                x.CreatedAtUtc, users.FirstOrDefault(u => u.Id == x.CreatedByUserId)?.FullName,
                Num(x.ReversedByAdjustmentId), Num(x.ReversesAdjustmentId),
                x.First is { } f ? products.GetValueOrDefault(f) : null, Math.Max(0, x.Products - 1)))
            .ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Sums the negated line values, so a loss counts as positive wastage. Example: a line of -4 at
    /// 2.50 adds 10.00. The date range includes both ends, and with no rows the nullable sum is
    /// null, which becomes 0.
    /// </summary>
    public async Task<decimal> WastageTotalAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // A reversed adjustment and its reversal are both left out: together they are nothing.
        var value = await db.StockAdjustmentLines.AsNoTracking()
            .Where(l => l.StockAdjustment.Reason == AdjustmentReason.Wastage
                        && l.StockAdjustment.Status != DocumentStatus.Cancelled && l.StockAdjustment.Status != DocumentStatus.Draft
                        && l.StockAdjustment.ReversedByAdjustmentId == null && l.StockAdjustment.ReversesAdjustmentId == null
                        && l.StockAdjustment.Date >= from && l.StockAdjustment.Date <= to)
            .SumAsync(l => (decimal?)(-l.QtyBaseDelta * l.UnitCost), ct) ?? 0m;
        // Returned through Money.ToPoisha, the same as every amount this class books.
        return Money.ToPoisha(value);
    }

    /// <summary>
    /// Every step, including the replay check, runs inside the one transaction given by
    /// db.InTransactionAsync.
    /// </summary>
    public Task<Result<AdjustmentDto>> CreateAsync(CreateAdjustment input, CancellationToken ct)
        => db.InTransactionAsync<Result<AdjustmentDto>>(async token =>
        {
            // A retried create with the same client key returns the adjustment made the first time.
            if (input.ClientRef is { } cref
                && await db.StockAdjustments.AsNoTracking().FirstOrDefaultAsync(a => a.ClientRef == cref, token) is { } done)
                return await DtoAsync(done.Id, token);

            // A null line list is treated as empty, so it gets the same validation error.
            var lines = input.Lines ?? [];
            if (lines.Count == 0) return Error.Validation("Add at least one item to adjust.");
            if (lines.Count > MaxLines) return Error.Validation($"An adjustment can carry at most {MaxLines} lines.");
            // Rejects integers that were cast into AdjustmentReason but name none of its members.
            if (!Enum.IsDefined(input.Reason)) return Error.Validation("Pick a reason for the adjustment.");
            // The sign of the quantity picks the receive or issue path below, so a zero quantity
            // has no path and is rejected.
            if (lines.Any(l => l.QtyBaseDelta == 0)) return Error.Validation("Each line needs a quantity to add or take off.");
            // A null cost passes this check and means "use the current cost" further down.
            if (lines.Any(l => l.UnitCost is < 0)) return Error.Validation("A cost can't be negative.");
            // The note is stored trimmed, and a blank note becomes null.
            if (input.Note is { Length: > 500 }) return Error.Validation("The note is too long (500 characters at most).");

            // The warehouse has to be one that branch access allows posting to. Its error is
            // returned unchanged.
            var warehouse = await branch.ResolvePostingWarehouseAsync(input.WarehouseId, token);
            if (warehouse.IsFailure) return warehouse.Error;
            // A default date is replaced by today as given by BusinessClock.
            var date = input.Date == default ? (await BusinessClock.TodayAsync(db, token)).Date : input.Date;
            var ids = lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, token);
            // The ids are made distinct first, so several lines may name the same product. A count
            // mismatch means at least one product does not exist.
            if (products.Count != ids.Count) return Error.NotFound("Product not found.");
            if (products.Values.FirstOrDefault(p => p.IsService) is { } service)
                return Error.Validation($"'{service.Name}' is a service and keeps no stock.");

            // An adjustment is created as Confirmed, never as Draft. The number comes from the
            // "ADJ" series for the chosen date.
            var adj = new StockAdjustment
            {
                Number = await numbering.NextAsync("ADJ", date, token),
                WarehouseId = warehouse.Value,
                Date = date,
                Reason = input.Reason,
                Status = DocumentStatus.Confirmed,
                Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
                ClientRef = input.ClientRef,
            };
            // The adjustment and its lines are added before any stock moves, because adj.Id and
            // line.Id are handed to the inventory and serial calls as source references.
            db.StockAdjustments.Add(adj);

            foreach (var l in lines)
            {
                var product = products[l.ProductId];
                // The batch is trimmed, and a blank batch becomes null through Batch.
                var line = new StockAdjustmentLine { ProductId = l.ProductId, VariantId = l.VariantId, BatchNo = Batch(l.BatchNo) };
                adj.Lines.Add(line);
                // Named serials must match the quantity; lines without them move the count alone.
                List<string>? serials = null;
                // Serials are handled only for a serial-tracked product that was given serials.
                // Clean checks them against the absolute quantity, so a -3 line needs 3 serials.
                if (product.IsSerialTracked && l.Serials is { Count: > 0 })
                {
                    var cleaned = SerialLedger.Clean(l.Serials, Math.Abs(l.QtyBaseDelta), product.Name);
                    if (cleaned.IsFailure) return cleaned.Error;
                    serials = cleaned.Value;
                }

                if (l.QtyBaseDelta > 0)
                {
                    // A gain comes in at the cost given, else at what the item carries now.
                    var cost = l.UnitCost ?? await CurrentCostAsync(product, l.VariantId, adj.WarehouseId, token);
                    // A line with no batch is received under "". An Opening reason writes an
                    // OpeningStock movement and any other reason writes AdjustmentIn. The expiry
                    // date goes to the new lot.
                    var applied = await inventory.ApplyAsync(l.ProductId, l.VariantId, adj.WarehouseId, line.BatchNo ?? "",
                        input.Reason == AdjustmentReason.Opening ? StockMovementType.OpeningStock : StockMovementType.AdjustmentIn,
                        l.QtyBaseDelta, cost, null, adj.Id, line.Id, date, token, expiry: l.ExpiryDate);
                    if (applied.IsFailure) return applied.Error;
                    // The line keeps the quantity and cost the inventory service actually applied,
                    // so PostAsync books what really moved rather than what was asked for.
                    line.QtyBaseDelta = applied.Value.QtyBaseDelta;
                    line.UnitCost = applied.Value.UnitCost;
                    if (serials is not null)
                    {
                        // Serials are received only after the stock movement succeeds, and at the
                        // same unit cost.
                        var received = await SerialLedger.ReceiveAsync(db, l.ProductId, l.VariantId, adj.WarehouseId, serials, date,
                            null, adj.Id, token, cost);
                        if (received.IsFailure) return received.Error;
                    }
                    // Prices supplied with the line are set only on gain lines. Loss lines never
                    // change prices.
                    SetPrices(product, l);
                }
                else
                {
                    // The loss is passed as a positive quantity. LotFilter narrows the issue to
                    // the named lot or batch, and an Expiry reason asks for expired lots to go
                    // first.
                    var issued = await inventory.IssueLotsAsync(l.ProductId, l.VariantId, adj.WarehouseId, -l.QtyBaseDelta,
                        LotFilter.For(l.LotId, l.BatchNo), StockMovementType.AdjustmentOut, null, adj.Id, line.Id, date, token,
                        expiredFirst: input.Reason == AdjustmentReason.Expiry);
                    if (issued.IsFailure) return issued.Error;
                    // The quantity is stored negative again, using the amount actually issued.
                    line.QtyBaseDelta = -issued.Value.QtyBase;
                    // When the issue drew from exactly one batch, that batch replaces the one that
                    // was asked for.
                    line.BatchNo = issued.Value.SingleBatchNo ?? line.BatchNo;
                    // The average cost of the lots issued, rounded to 4 places away from zero.
                    // Example: 3 units costing 10.00 in total give 3.3333. A zero quantity gives 0
                    // instead of dividing by zero.
                    line.UnitCost = issued.Value.QtyBase == 0 ? 0 : Math.Round(issued.Value.CostAmount / issued.Value.QtyBase, 4, MidpointRounding.AwayFromZero);
                    if (serials is not null)
                    {
                        var written = await SerialLedger.WriteOffAsync(db, l.ProductId, serials, adj.Id, token);
                        if (written.IsFailure) return written.Error;
                    }
                }
            }

            // The journal is posted only after every line has its final quantity and cost. One
            // save then writes the document, its lines and the price changes.
            var posted = await PostAsync(adj, adj.Lines, token);
            if (posted.IsFailure) return posted.Error;
            await db.SaveChangesAsync(token);
            return ToDto(adj);
        }, ct);

    public Task<Result<AdjustmentDto>> ReverseAsync(Guid id, CancellationToken ct)
        => db.InTransactionAsync<Result<AdjustmentDto>>(async token =>
        {
            // The lock is taken before the adjustment is read, so the checks below see its state
            // under that lock.
            await db.LockDocumentAsync("adjustment", id, token);
            var orig = await db.StockAdjustments.Include(a => a.Lines).FirstOrDefaultAsync(a => a.Id == id, token);
            if (orig is null) return Error.NotFound("Adjustment not found.");
            // An adjustment is reversed at most once, a reversal is never reversed itself, and
            // only confirmed documents can be reversed.
            if (orig.ReversedByAdjustmentId is not null) return Error.Conflict("This adjustment has already been reversed.");
            if (orig.ReversesAdjustmentId is not null) return Error.Validation("A reversal can't be reversed; make a new adjustment instead.");
            if (orig.Status is DocumentStatus.Cancelled or DocumentStatus.Draft) return Error.Validation("Only a confirmed adjustment can be reversed.");
            var warehouse = await branch.ForWarehouseAsync(orig.WarehouseId, token);
            if (warehouse.IsFailure) return warehouse.Error;
            // The branch of the original warehouse becomes the posting branch for the movements
            // and the voucher that follow.
            branch.PostingBranchId = warehouse.Value;

            // A reversal is dated today, not on the original's date.
            var date = (await BusinessClock.TodayAsync(db, token)).Date;
            var rev = new StockAdjustment
            {
                Number = await numbering.NextAsync("ADJ", date, token),
                WarehouseId = orig.WarehouseId,
                Date = date,
                Reason = orig.Reason,
                Status = DocumentStatus.Confirmed,
                Note = $"Reverses {orig.Number}",
                ReversesAdjustmentId = orig.Id,
            };
            db.StockAdjustments.Add(rev);

            foreach (var l in orig.Lines)
            {
                // Each mirror line has the opposite quantity at the same cost, so PostAsync books
                // exactly the opposite value. Example: +5 at 2.00, a 10.00 gain, becomes -5 at
                // 2.00, a 10.00 loss.
                var line = new StockAdjustmentLine
                {
                    ProductId = l.ProductId, VariantId = l.VariantId, BatchNo = l.BatchNo,
                    QtyBaseDelta = -l.QtyBaseDelta, UnitCost = l.UnitCost,
                };
                rev.Lines.Add(line);
                // A gain goes back out at exactly the value it brought in; stock already sold from it
                // makes the issue fail, which blocks the reversal.
                var applied = l.QtyBaseDelta > 0
                    ? await inventory.ApplyAsync(l.ProductId, l.VariantId, orig.WarehouseId, l.BatchNo ?? "", StockMovementType.AdjustmentOut,
                        -l.QtyBaseDelta, 0m, null, rev.Id, line.Id, date, token,
                        undoReceiptValue: l.QtyBaseDelta * l.UnitCost, receivedOn: string.IsNullOrEmpty(l.BatchNo) ? null : orig.Date)
                    : await inventory.ApplyAsync(l.ProductId, l.VariantId, orig.WarehouseId, l.BatchNo ?? "", StockMovementType.AdjustmentIn,
                        -l.QtyBaseDelta, l.UnitCost, null, rev.Id, line.Id, date, token);
                if (applied.IsFailure) return applied.Error;
            }
            // Serial changes are undone only after every stock line has been reversed.
            await SerialLedger.UndoAdjustmentAsync(db, orig.Id, token);

            var posted = await PostAsync(rev, rev.Lines, token);
            if (posted.IsFailure) return posted.Error;
            // The forward link is set only after the posting succeeds. The back link was already
            // set on the reversal when it was built.
            orig.ReversedByAdjustmentId = rev.Id;
            await db.SaveChangesAsync(token);
            return ToDto(rev);
        }, ct);

    public Task<Result<AdjustmentDto>> ReclassifyAsOpeningAsync(Guid id, CancellationToken ct)
        => db.InTransactionAsync<Result<AdjustmentDto>>(async token =>
        {
            await db.LockDocumentAsync("adjustment", id, token);
            var adj = await db.StockAdjustments.Include(a => a.Lines).FirstOrDefaultAsync(a => a.Id == id, token);
            if (adj is null) return Error.NotFound("Adjustment not found.");
            // Only an unreversed adjustment that is not already opening stock, and whose lines are
            // all gains, can be reclassified.
            if (adj.Reason == AdjustmentReason.Opening) return Error.Conflict("This adjustment is already opening stock.");
            if (adj.ReversedByAdjustmentId is not null || adj.ReversesAdjustmentId is not null)
                return Error.Validation("A reversed adjustment can't be reclassified.");
            if (adj.Lines.Any(l => l.QtyBaseDelta < 0)) return Error.Validation("Only stock that came in can become opening stock.");
            var warehouse = await branch.ForWarehouseAsync(adj.WarehouseId, token);
            if (warehouse.IsFailure) return warehouse.Error;
            branch.PostingBranchId = warehouse.Value;

            // The gain leaves its reason's account for Opening Balance Equity, so it no longer
            // reads as a trading gain.
            var value = Money.ToPoisha(adj.Lines.Sum(l => l.QtyBaseDelta * l.UnitCost));
            var from = await ReasonAccountAsync(adj.Reason, token);
            var equity = await ReasonAccountAsync(AdjustmentReason.Opening, token);
            // EntryCorrection already books to Opening Balance Equity through ReasonAccountAsync,
            // so from equals equity and no voucher is posted. A zero-value adjustment posts
            // nothing either.
            if (value > 0 && from != equity)
            {
                // Debits the reason account and credits equity, which cancels the credit PostAsync
                // made when the adjustment was created.
                var posted = await journal.PostAsync(adj.Date, JournalSource.Auto, null, adj.Id, $"{MemoPrefix}{adj.Number} reclassified as opening stock",
                    [new JournalLineInput(from, value, 0, null, "Reclassified"), new JournalLineInput(equity, 0, value, null, "Opening stock")], token);
                if (posted.IsFailure) return posted.Error;
            }
            // Retags this adjustment's AdjustmentIn movements as OpeningStock, the movement type
            // CreateAsync writes for an Opening reason.
            var movements = await db.StockMovements
                .Where(m => m.SourceDocumentId == adj.Id && m.MovementType == StockMovementType.AdjustmentIn).ToListAsync(token);
            foreach (var m in movements) m.MovementType = StockMovementType.OpeningStock;
            adj.Reason = AdjustmentReason.Opening;
            await db.SaveChangesAsync(token);
            return ToDto(adj);
        }, ct);

    public async Task<Result> RevalueAsync(RevalueStock input, CancellationToken ct)
    {
        // Wraps the single item as a one-row bulk revaluation and drops the counts the bulk call
        // returns.
        var bulk = new RevalueStockBulk(
            [new RevalueStockLine(input.ProductId, input.VariantId, input.NewUnitCost, input.BatchNo, input.NewSalePrice, input.NewMrpPrice)],
            input.WarehouseId, input.Date, input.Note, input.Reason);
        var done = await RevalueBulkAsync(bulk, ct);
        return done.IsFailure ? Result.Failure(done.Error) : Result.Success();
    }

    public Task<Result<RevalueResultDto>> RevalueBulkAsync(RevalueStockBulk input, CancellationToken ct)
        => db.InTransactionAsync<Result<RevalueResultDto>>(async token =>
        {
            var plan = await PlanAsync(input, token);
            if (plan.IsFailure) return plan.Error;
            var (warehouseId, date, rows) = plan.Value;
            // The products are loaded with tracking, so the price changes SetPrices makes are
            // saved at the end.
            var products = await db.Products.Where(p => rows.Select(r => r.Line.ProductId).Contains(p.Id)).ToDictionaryAsync(p => p.Id, token);

            var revalued = 0;
            var totalDelta = 0m;
            // Grouping by product adds up every variant and batch row of an item into one delta,
            // giving one voucher per product.
            foreach (var byProduct in rows.GroupBy(r => r.Line.ProductId))
            {
                var product = products[byProduct.Key];
                var delta = 0m;
                foreach (var row in byProduct)
                {
                    foreach (var batch in row.Batches)
                    {
                        // Each call returns the value change for one batch, and these are added
                        // into the product's delta.
                        var restated = await inventory.RevalueAsync(row.Line.ProductId, row.Line.VariantId, warehouseId, batch,
                            row.Line.NewUnitCost, date, token);
                        if (restated.IsFailure) return restated.Error;
                        delta += restated.Value;
                    }
                    SetPrices(product, row.Line);
                    // Counts rows revalued, including rows whose value did not change.
                    revalued++;
                }
                // A product whose total change is zero posts no voucher, although its prices may
                // still have been set.
                delta = Money.ToPoisha(delta);
                if (delta == 0) continue;
                // Found later by this memo (see RevaluationRepair), one voucher per item.
                var inv = await journal.ResolveControlAccountAsync(ControlAccountType.Inventory, token);
                // Equity reasons always use the Opening account. Any other reason uses the gain
                // account for an increase and the loss account for a decrease.
                var other = await RevaluationAccountAsync(input.Reason, delta > 0, token);
                // A decrease posts its absolute value. Example: a delta of -12.50 debits the other
                // account 12.50 and credits Inventory 12.50.
                var posted = await journal.PostAsync(date, JournalSource.Manual, null, null, "Stock revaluation — " + product.Name,
                    delta > 0
                        ? [new JournalLineInput(inv, delta, 0, null, input.Note), new JournalLineInput(other, 0, delta, null, "Revaluation")]
                        : [new JournalLineInput(other, -delta, 0, null, "Revaluation"), new JournalLineInput(inv, 0, -delta, null, input.Note)],
                    token);
                if (posted.IsFailure) return posted.Error;
                // totalDelta is signed, so gains and losses on different products offset each
                // other.
                totalDelta += delta;
            }
            await db.SaveChangesAsync(token);
            return new RevalueResultDto(revalued, totalDelta);
        }, ct);

    public async Task<Result<RevaluePreviewDto>> PreviewRevalueBulkAsync(RevalueStockBulk input, CancellationToken ct)
    {
        // Runs the same checks as the bulk revaluation but opens no transaction and writes
        // nothing.
        var plan = await PlanAsync(input, ct);
        if (plan.IsFailure) return plan.Error;
        var (warehouseId, _, rows) = plan.Value;
        var lines = new List<RevaluePreviewLine>();
        foreach (var row in rows)
        {
            var layers = await db.StockBalances.AsNoTracking()
                .Where(s => s.ProductId == row.Line.ProductId && s.VariantId == row.Line.VariantId && s.WarehouseId == warehouseId
                            && row.Batches.Contains(s.BatchNo) && s.QtyBase > 0)
                .Select(s => new { s.QtyBase, s.MovingAvgCost })
                .ToListAsync(ct);
            var onHand = layers.Sum(s => s.QtyBase);
            var oldValue = layers.Sum(s => s.QtyBase * s.MovingAvgCost);
            // The change is the new value less the current value. Example: 10 units carried at
            // 40.00 with a new cost of 5 give a change of 10.00.
            var change = Money.ToPoisha(onHand * row.Line.NewUnitCost - oldValue);
            // Only items whose carried cost actually changes are listed.
            if (change == 0) continue;
            // The old unit cost is the weighted average to 4 places, or 0 when nothing is on hand.
            // The label follows the same ToEquity split the posting uses, and the remaining fields
            // are zero.
            lines.Add(new RevaluePreviewLine(row.Line.ProductId, row.Line.VariantId, onHand,
                onHand == 0 ? 0 : Math.Round(oldValue / onHand, 4, MidpointRounding.AwayFromZero), row.Line.NewUnitCost, change,
                ToEquity(input.Reason) ? "LoadedCost" : "CostVariance", 0m, 0m, 0));
        }
        var total = lines.Sum(l => l.ValueChange);
        // The whole total goes to one side, equity or cost variance, depending on the reason.
        return new RevaluePreviewDto(lines, ToEquity(input.Reason) ? total : 0m, ToEquity(input.Reason) ? 0m : total, 0m, 0m, 0);
    }

    /// <summary>The rows of a revaluation, each with the batches it restates: the one named, else
    /// every batch of the item with stock on hand in the warehouse.</summary>
    private async Task<Result<(Guid WarehouseId, DateOnly Date, List<(RevalueStockLine Line, List<string> Batches)> Rows)>> PlanAsync(
        RevalueStockBulk input, CancellationToken ct)
    {
        // A null line list is treated as empty, and every check here runs before any database
        // work.
        var lines = input.Lines ?? [];
        if (lines.Count == 0) return Error.Validation("Pick the items to revalue.");
        if (lines.Count > MaxLines) return Error.Validation($"Revalue at most {MaxLines} items at a time.");
        if (lines.Any(l => l.NewUnitCost < 0)) return Error.Validation("Unit cost cannot be negative.");
        // One row per item (and batch): two rows would each claim the same stock's value.
        if (lines.GroupBy(l => (l.ProductId, l.VariantId, Batch(l.BatchNo))).Any(g => g.Count() > 1))
            return Error.Validation("An item is listed twice; give it one new cost.");
        var warehouse = await branch.ResolvePostingWarehouseAsync(input.WarehouseId, ct);
        if (warehouse.IsFailure) return warehouse.Error;
        var date = input.Date == default ? (await BusinessClock.TodayAsync(db, ct)).Date : input.Date;

        var rows = new List<(RevalueStockLine, List<string>)>();
        foreach (var l in lines)
        {
            // A named batch is used as given, even when none of it is on hand. Without a name,
            // every batch of the item with positive stock in the warehouse is restated.
            List<string> batches = Batch(l.BatchNo) is { } named
                ? [named]
                : await db.StockBalances.AsNoTracking()
                    .Where(s => s.ProductId == l.ProductId && s.VariantId == l.VariantId && s.WarehouseId == warehouse.Value && s.QtyBase > 0)
                    .Select(s => s.BatchNo).Distinct().ToListAsync(ct);
            if (batches.Count == 0)
            {
                var name = await db.Products.AsNoTracking().Where(p => p.Id == l.ProductId).Select(p => p.Name).FirstOrDefaultAsync(ct);
                // The name lookup falls back to "this item" when the product is not found.
                return Error.Validation($"No on-hand stock to revalue for '{name ?? "this item"}' in this warehouse.");
            }
            rows.Add((l, batches));
        }
        return (warehouse.Value, date, rows);
    }

    /// <summary>Books an adjustment's value: gains debit Inventory, losses credit it, each against
    /// the account of the adjustment's reason.</summary>
    private async Task<Result> PostAsync(StockAdjustment adj, IEnumerable<StockAdjustmentLine> lines, CancellationToken ct)
    {
        // Gains and losses are each totalled as positive amounts, so one adjustment can post both
        // pairs of entries.
        var gain = Money.ToPoisha(lines.Where(l => l.QtyBaseDelta > 0).Sum(l => l.QtyBaseDelta * l.UnitCost));
        var loss = Money.ToPoisha(lines.Where(l => l.QtyBaseDelta < 0).Sum(l => -l.QtyBaseDelta * l.UnitCost));
        // Nothing is booked when both totals are zero, for example when every line cost 0.
        if (gain == 0 && loss == 0) return Result.Success();
        var inv = await journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
        var other = await ReasonAccountAsync(adj.Reason, ct);
        var entries = new List<JournalLineInput>();
        if (gain > 0) entries.AddRange([new(inv, gain, 0, null, "Stock in"), new(other, 0, gain, null, adj.Reason.ToString())]);
        if (loss > 0) entries.AddRange([new(other, loss, 0, null, adj.Reason.ToString()), new(inv, 0, loss, null, "Stock out")]);
        // The voucher carries adj.Id as its source, dated with the adjustment's date.
        return await journal.PostAsync(adj.Date, JournalSource.Auto, null, adj.Id, MemoPrefix + adj.Number, entries, ct);
    }

    /// <summary>
    /// Opening and EntryCorrection share the equity account. Any reason not listed, Wastage
    /// included, falls to the Shrinkage account. Each account is created on first use if missing.
    /// </summary>
    private Task<Guid> ReasonAccountAsync(AdjustmentReason reason, CancellationToken ct) => reason switch
    {
        AdjustmentReason.Opening or AdjustmentReason.EntryCorrection =>
            journal.EnsureControlAccountAsync(ControlAccountType.OpeningBalanceEquity, "3100", "Opening Balance Equity", AccountType.Equity, NormalBalance.Credit, ct),
        AdjustmentReason.Damage =>
            journal.EnsureControlAccountAsync(ControlAccountType.InventoryDamage, "5110", "Damaged Goods", AccountType.Expense, NormalBalance.Debit, ct),
        AdjustmentReason.Theft =>
            journal.EnsureControlAccountAsync(ControlAccountType.InventoryTheft, "5120", "Stock Loss — Theft", AccountType.Expense, NormalBalance.Debit, ct),
        AdjustmentReason.Expiry =>
            journal.EnsureControlAccountAsync(ControlAccountType.InventoryExpiry, "5130", "Expired Stock", AccountType.Expense, NormalBalance.Debit, ct),
        _ => journal.EnsureControlAccountAsync(ControlAccountType.Shrinkage, "5100", "Inventory Shrinkage", AccountType.Expense, NormalBalance.Debit, ct),
    };

    /// <summary>A revaluation that corrects a keyed cost (or opening stock) goes to equity; any
    /// other goes to the revaluation gain or loss.</summary>
    private static bool ToEquity(AdjustmentReason reason) => reason is AdjustmentReason.EntryCorrection or AdjustmentReason.Opening;

    /// <summary>
    /// An equity reason books to Opening Balance Equity in either direction.
    /// </summary>
    private Task<Guid> RevaluationAccountAsync(AdjustmentReason reason, bool gain, CancellationToken ct) =>
        ToEquity(reason) ? ReasonAccountAsync(AdjustmentReason.Opening, ct)
        : gain ? journal.EnsureControlAccountAsync(ControlAccountType.InventoryRevaluationGain, "4940", "Inventory Revaluation Gain", AccountType.Income, NormalBalance.Credit, ct)
        : journal.EnsureControlAccountAsync(ControlAccountType.InventoryRevaluationLoss, "5140", "Inventory Revaluation Loss", AccountType.Expense, NormalBalance.Debit, ct);

    /// <summary>What one unit carries now in the warehouse: the on-hand weighted average, else the
    /// variant's cost, else the item's.</summary>
    private async Task<decimal> CurrentCostAsync(Domain.Catalog.Product product, Guid? variantId, Guid warehouseId, CancellationToken ct)
    {
        var layers = await db.StockBalances.AsNoTracking()
            .Where(s => s.ProductId == product.Id && s.VariantId == variantId && s.WarehouseId == warehouseId && s.QtyBase > 0)
            .Select(s => new { s.QtyBase, s.MovingAvgCost }).ToListAsync(ct);
        var qty = layers.Sum(s => s.QtyBase);
        // Weighted average over the positive layers, to 4 places. Example: 2 units at 3 and 6 at 5
        // give (6 + 30) / 8 = 4.5.
        if (qty > 0) return Math.Round(layers.Sum(s => s.QtyBase * s.MovingAvgCost) / qty, 4, MidpointRounding.AwayFromZero);
        var variantCost = variantId is { } v
            ? await db.ProductVariants.AsNoTracking().Where(x => x.Id == v).Select(x => x.CostPriceOverride).FirstOrDefaultAsync(ct)
            : null;
        // With nothing on hand, the variant's cost override is used, then the product's cost
        // price.
        return variantCost ?? product.CostPrice;
    }

    /// <summary>New prices given with a line land on the variant (as its overrides) or the item.</summary>
    private void SetPrices(Domain.Catalog.Product product, AdjustmentLineInput l) =>
        SetPrices(product, l.VariantId, l.NewSalePrice, l.NewMrpPrice, l.NewWholesalePrice, l.NewSecondaryPrice);

    private void SetPrices(Domain.Catalog.Product product, RevalueStockLine l) =>
        SetPrices(product, l.VariantId, l.NewSalePrice, l.NewMrpPrice, l.NewWholesalePrice, l.NewSecondaryPrice);

    private void SetPrices(Domain.Catalog.Product product, Guid? variantId, decimal? sale, decimal? mrp, decimal? wholesale, decimal? secondary)
    {
        // Does nothing when no price is given, and sets only the prices that are given.
        if (sale is null && mrp is null && wholesale is null && secondary is null) return;
        if (variantId is { } v)
        {
            // The already-tracked variant is reused first, so several lines changing one variant
            // edit the same instance. A missing variant is skipped without error.
            var variant = db.ProductVariants.Local.FirstOrDefault(x => x.Id == v) ?? db.ProductVariants.FirstOrDefault(x => x.Id == v);
            if (variant is null) return;
            if (sale is { } s) variant.PriceOverride = s;
            if (mrp is { } m) variant.MrpOverride = m;
            if (wholesale is { } w) variant.WholesalePriceOverride = w;
            if (secondary is { } c) variant.SecondaryPriceOverride = c;
            return;
        }
        if (sale is { } ps) product.SalePrice = ps;
        if (mrp is { } pm) product.MrpPrice = pm;
        if (wholesale is { } pw) product.WholesalePrice = pw;
        if (secondary is { } pc) product.SecondarySalePrice = pc;
    }

    /// <summary>
    /// Used when a create is replayed. It reloads the stored adjustment without tracking.
    /// </summary>
    private async Task<Result<AdjustmentDto>> DtoAsync(Guid id, CancellationToken ct)
    {
        var adj = await db.StockAdjustments.AsNoTracking().Include(a => a.Lines).FirstOrDefaultAsync(a => a.Id == id, ct);
        return adj is null ? Error.NotFound("Adjustment not found.") : ToDto(adj);
    }

    /// <summary>
    /// The result carries only the line count, not the lines themselves.
    /// </summary>
    private static AdjustmentDto ToDto(StockAdjustment a) => new(a.Id, a.Number, a.WarehouseId, a.Date, a.Reason, a.Lines.Count);

    /// <summary>
    /// Trims the batch number, and turns null or blank into null, so stored and compared batch
    /// numbers share one form.
    /// </summary>
    private static string? Batch(string? batchNo) => string.IsNullOrWhiteSpace(batchNo) ? null : batchNo.Trim();
}
