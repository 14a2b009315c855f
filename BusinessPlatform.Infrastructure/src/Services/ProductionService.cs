using System.Text.Json;
using System.Text.Encodings.Web;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Runs and undoes batch production. The ingredients go from stock and the
/// cost goes wherever the customer said it came from — cash in hand, a till,
/// a card account; and the products go into stock for the same total.
///
/// <para><b>Labour is not an ingredient</b>: the person at the pan is cash
/// the shop paid them, not stock it used, so it lands in
/// <c>SalariesWagesExpense</c> instead of inventory.</para>
/// </summary>
public sealed partial class ProductionService : IProductionService
{
    private const int MaxCostRows = 20;
    private const int MaxByProducts = 10;

    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IInventoryService _inventory;
    private readonly IJournalService _journal;
    private readonly IBranchAccess _branch;
    private readonly ICurrentUser _user;

    public ProductionService(AppDbContext db, INumberingService numbering, IInventoryService inventory,
        IJournalService journal, IBranchAccess branch, ICurrentUser user)
        => (_db, _numbering, _inventory, _journal, _branch, _user) = (db, numbering, inventory, journal, branch, user);

    public async Task<Result<ProductionDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // Lines and Outputs are loaded with the batch because OutputsOf and CanCancelAsync read
        // the child outputs from the entity itself.
        var b = await _db.ProductionBatches.AsNoTracking()
            .Include(x => x.Lines).Include(x => x.Outputs).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (b is null) return Error.NotFound("Production batch not found.");
        // The branch check can only run once the batch is loaded, since the branch lives on the
        // document; a failure is returned as the result.
        if (await _branch.GuardDocumentAsync(b.BranchId, ct) is { } bad) return bad;
        return Result.Success(await ToDtoAsync(b, ct));
    }

    /// <summary>
    /// The outputs of one batch with its main row first — <c>Batch.QtyBase</c>
    /// remains the main output's quantity in stock, so every old screen keeps
    /// its meaning and the new children are strictly additive.
    /// </summary>
    private static List<Made> OutputsOf(ProductionBatch b)
        => b.Outputs.OrderBy(o => o.CreatedAtUtc).ThenBy(o => o.Id)
            .Select(o => new Made(o.Id, o.ProductId, o.VariantId, o.BatchNo, o.QtyBase, o.Value))
            .Prepend(new Made(null, b.ProductId, b.VariantId, b.BatchNo, b.QtyBase, b.OutputValue)).ToList();

    /// <summary>
    /// <c>false</c> once the batch is cancelled, or when the stock it produced
    /// has since left the shop (sold, damaged, transferred).
    /// </summary>
    private async Task<bool> CanCancelAsync(ProductionBatch b, CancellationToken ct)
    {
        // A cancelled batch can never be cancelled again.
        if (b.Status == DocumentStatus.Cancelled) return false;
        foreach (var o in OutputsOf(b))
        {
            // A tolerance of 0.0001 absorbs rounding residue from weighed
            // quantities.
            var level = await _db.StockBalances.AsNoTracking().Where(s =>
                s.ProductId == o.ProductId && s.VariantId == o.VariantId &&
                s.WarehouseId == b.WarehouseId).SumAsync(s => (decimal?)s.QtyBase, ct) ?? 0;
            // The tolerance keeps weighing residue from blocking a cancel: a balance of 4.99995
            // against a made quantity of 5 still counts as on the shelf, because 4.99995 + 0.0001
            // ≥ 5.
            var spent = level + 0.0001m < o.Qty;
            // The movement history is only queried when the balance alone doesn't already prove
            // the stock is gone.
            if (!spent) spent = await LeftTheShelfAsync(b, o, ct);
            // One spent output is enough to refuse the whole cancel.
            if (spent) return false;
        }
        return true;
    }

    /// <summary>
    /// Whether the stock a made output put on the shelf has been taken off it
    /// since by anything other than its own cancellation. Matched on source
    /// document + item + date, with <c>LinkedXId</c> ruling out an
    /// unrelated pre-existing movement the same way it does everywhere else.
    /// </summary>
    private async Task<bool> LeftTheShelfAsync(ProductionBatch b, Made o, CancellationToken ct)
    {
        // These are the lots this batch put on the shelf for this output, in this warehouse.
        var made = await _db.StockMovements.AsNoTracking().Where(m =>
            m.SourceDocumentId == b.Id && m.SourceLineId == o.LineId && m.MovementType == StockMovementType.ProductionMade &&
            m.ProductId == o.ProductId && m.VariantId == o.VariantId && m.WarehouseId == b.WarehouseId)
            .Select(m => new { m.BatchNo, m.ReceivedOn }).Distinct().ToListAsync(ct);
        // Any stock taken out of one of those lots by a movement that is not this production means the made stock
        // has left.
        foreach (var lot in made)
        {
            if (await _db.StockMovements.AsNoTracking().AnyAsync(m =>
                    m.ProductId == o.ProductId && m.VariantId == o.VariantId && m.WarehouseId == b.WarehouseId &&
                    m.BatchNo == lot.BatchNo && m.ReceivedOn == lot.ReceivedOn &&
                    m.QtyBaseDelta < 0 && m.SourceDocumentId != b.Id, ct))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Runs one batch. The whole thing — the numbering claim, every stock
    /// line and the journal entry — commits or rolls back together, so
    /// nobody ever sees packets without the money that produced them, or one
    /// output in the system with no movement behind it.
    /// </summary>
    public Task<Result<ProductionDto>> CreateAsync(CreateProduction input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token), ct);

    /// <summary>
    /// Every check runs before a number is claimed or any stock moves, so a rejected batch uses no
    /// number.
    /// </summary>
    private async Task<Result<ProductionDto>> CreateCoreAsync(CreateProduction input, CancellationToken ct)
    {
        // When the feature setting is off or missing, nothing else is checked.
        if (!await IsOnAsync(ct)) return Error.Validation("Turn on Production before recording a batch.");
        if (input.ClientRef is { } clientRef)
        {
            // A retried request with a recorded reference gets the batch it already made.
            await UnitOfWork.LockDocumentAsync(_db, "client-ref", clientRef, ct);
            var recorded = await _db.ProductionBatches.AsNoTracking().Include(x => x.Lines).Include(x => x.Outputs)
                .FirstOrDefaultAsync(x => x.ClientRef == clientRef, ct);
            if (recorded is not null) return Result.Success(await ToDtoAsync(recorded, ct));
        }
        if (input.QtyBase <= 0) return Error.Validation("The batch size must be greater than zero.");
        var lines = input.Lines ?? [];
        if (lines.Any(l => l.QtyBase <= 0)) return Error.Validation("Every ingredient needs a quantity above zero.");
        var others = (input.ByProducts ?? []).Where(o => o.QtyBase > 0).ToList();
        if (others.Count > MaxByProducts) return Error.Validation($"Up to {MaxByProducts} by-products can be booked per batch.");
        if (others.Any(o => o.ProductId == input.ProductId && o.VariantId == input.VariantId))
            return Error.Validation("The same product can't be both the main output and a by-product of one batch.");
        if (others.GroupBy(o => (o.ProductId, o.VariantId)).Any(g => g.Count() > 1))
            return Error.Validation("The same by-product is listed twice on one batch.");

        var wh = await _branch.ResolvePostingWarehouseAsync(input.WarehouseId, ct);
        if (wh.IsFailure) return wh.Error;
        var branch = await _branch.ForWarehouseAsync(wh.Value, ct);
        if (branch.IsFailure) return branch.Error;
        _branch.PostingBranchId = branch.Value;

        var productIds = lines.Select(l => l.ProductId).Concat(others.Select(o => o.ProductId)).Append(input.ProductId).Distinct().ToList();
        var products = await _db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        if (!products.TryGetValue(input.ProductId, out var product)) return Error.Validation("Choose the product this batch makes.");
        if (products.Count != productIds.Count) return Error.Validation("One or more products not found.");
        // A service never touches stock, so it can be neither made nor used up.
        if (products.Values.FirstOrDefault(p => p.IsService) is { } service)
            return Error.Validation(service.Name + " is a service, so it can't go into or come out of a batch.");

        // Costs are resolved before numbering, so a bad cost row or account stops the batch before any stock moves.
        var costed = await ResolveCostsAsync(input.OtherCosts, input.OtherCostAccountId, ct);
        if (costed.IsFailure) return costed.Error;

        var b = new ProductionBatch
        {
            Number = await _numbering.NextAsync("PRD", input.Date, ct),
            Date = input.Date,
            WarehouseId = wh.Value,
            BranchId = branch.Value,
            ProductId = input.ProductId,
            VariantId = input.VariantId,
            QtyBase = input.QtyBase,
            BatchNo = string.IsNullOrWhiteSpace(input.BatchNo) ? null : input.BatchNo.Trim(),
            ExpiryDate = input.ExpiryDate,
            OtherCost = costed.Value.Amount,
            OtherCostAccountId = costed.Value.Account?.Id,
            OtherCostsJson = costed.Value.Rows.Count == 0 ? null : JsonSerializer.Serialize(costed.Value.Rows, CostJson),
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            ClientRef = input.ClientRef,
        };

        // The ingredients leave the shelf lot by lot; each lot taken is one line of the batch at the cost it held.
        foreach (var l in lines)
        {
            var ingredient = products[l.ProductId];
            var issued = await _inventory.IssueLotsAsync(l.ProductId, l.VariantId, wh.Value, l.QtyBase,
                LotFilter.For(l.LotId, l.BatchNo), StockMovementType.ProductionUsed, null, b.Id, null, input.Date, ct);
            if (issued.IsFailure)
                return await InsufficientStockErrorAsync(l.ProductId, l.VariantId, wh.Value, l.QtyBase, ingredient.Name, issued.Error, ct);
            foreach (var take in issued.Value.Takes)
                b.Lines.Add(new ProductionBatchLine
                {
                    ProductId = l.ProductId, VariantId = l.VariantId, BatchNo = take.BatchNo, ReceivedOn = take.ReceivedOn,
                    ExpiryDate = take.ExpiryDate, QtyBase = take.QtyBase, UnitCost = take.UnitCost, Value = take.CostAmount,
                });
        }
        b.IngredientCost = b.Lines.Sum(x => x.Value);
        var batchCost = b.IngredientCost + b.OtherCost;

        // The by-products take their share of the cost; the main product keeps the rest.
        var split = await SplitBatchCostAsync(input.ProductId, input.VariantId, input.QtyBase, batchCost, others, products, ct);
        if (split.IsFailure) return split.Error;
        var (mainCost, shares) = split.Value;
        // The main output's own value is what it keeps of the cost; each by-product carries its share on its row.
        b.OutputValue = mainCost;
        b.UnitCost = Math.Round(mainCost / input.QtyBase, 4, MidpointRounding.AwayFromZero);

        var made = await _inventory.ApplyAsync(input.ProductId, input.VariantId, wh.Value, b.BatchNo ?? "", StockMovementType.ProductionMade,
            input.QtyBase, mainCost / input.QtyBase, null, b.Id, null, input.Date, ct, expiry: b.ExpiryDate);
        if (made.IsFailure) return made.Error;
        foreach (var (other, sharePercent, cost) in shares)
        {
            var output = new ProductionBatchOutput
            {
                ProductId = other.ProductId, VariantId = other.VariantId, QtyBase = other.QtyBase, SharePercent = sharePercent,
                BatchNo = string.IsNullOrWhiteSpace(other.BatchNo) ? null : other.BatchNo.Trim(), ExpiryDate = other.ExpiryDate,
                UnitCost = Math.Round(cost / other.QtyBase, 4, MidpointRounding.AwayFromZero), Value = cost,
            };
            b.Outputs.Add(output);
            var byMade = await _inventory.ApplyAsync(other.ProductId, other.VariantId, wh.Value, output.BatchNo ?? b.BatchNo ?? "",
                StockMovementType.ProductionMade, other.QtyBase, cost / other.QtyBase, null, b.Id, output.Id, input.Date, ct,
                expiry: output.ExpiryDate ?? b.ExpiryDate);
            if (byMade.IsFailure) return byMade.Error;
        }

        // What was paid on top of the ingredients goes into the stock's value and out of the account that paid it.
        if (costed.Value is { Amount: > 0, Account: { } payer })
        {
            payer.CurrentBalance -= costed.Value.Amount;
            var posted = await _journal.PostAsync(input.Date, JournalSource.Auto, null, b.Id,
                "Production " + b.Number + " other costs",
                [new JournalLineInput(await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct), costed.Value.Amount, 0, null, "Batch costs"),
                 new JournalLineInput(payer.LedgerAccountId, 0, costed.Value.Amount, null, "Paid for batch " + b.Number)], ct);
            if (posted.IsFailure) return posted.Error;
        }

        _db.ProductionBatches.Add(b);
        await _db.SaveChangesAsync(ct);
        return Result.Success(await ToDtoAsync(b, ct));
    }

    /// <summary>
    /// Web defaults give camelCase names; relaxed escaping leaves non-ASCII labels readable in the
    /// stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions CostJson = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private async Task<Result<(List<ProductionCostInput> Rows, decimal Amount, FinancialAccount? Account)>> ResolveCostsAsync(
        IReadOnlyList<ProductionCostInput>? input, Guid? accountId, CancellationToken ct)
    {
        var rows = new List<ProductionCostInput>();
        foreach (var r in input ?? [])
        {
            // One negative amount rejects the whole request instead of just dropping that row.
            if (r.Amount < 0) return Error.Validation("A cost amount cannot be negative.");
            // Amounts are rounded away from zero to cents: 12.345 becomes 12.35.
            var amount = Math.Round(r.Amount, 2, MidpointRounding.AwayFromZero);
            // A row that rounds to zero, such as 0.004, is dropped.
            if (amount <= 0) continue; // drop unfilled rows
            // A blank label becomes "Cost", and labels are cut to 60 characters.
            var label = string.IsNullOrWhiteSpace(r.Label) ? "Cost" : r.Label.Trim();
            rows.Add(new ProductionCostInput(label.Length > 60 ? label[..60] : label, amount));
        }
        // The row limit counts only the rows left after empty ones are dropped.
        if (rows.Count > MaxCostRows)
            return Error.Validation($"Up to {MaxCostRows} costs can be added to one batch.");

        var total = rows.Sum(r => r.Amount);
        // When nothing was paid, no account is required or looked up.
        if (total <= 0) return Result.Success((rows, 0m, (FinancialAccount?)null)); // no costs: pure stock-to-stock transfer

        if (accountId is not { } id)
            return Error.Validation("Choose the account these costs were paid from.");
        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null) return Error.Validation("The account for the costs was not found.");
        // An account that is switched off can't pay, even though it exists.
        if (!account.IsActive) return Error.Validation($"{account.Name} is switched off, so it can't pay these costs.");
        // The account also has to pass the branch access check.
        if (await _branch.ForAccountAsync(account.Id, ct) is { IsFailure: true } paid) return paid.Error;
        return Result.Success((rows, total, (FinancialAccount?)account));
    }

    /// <summary>
    /// Read as a feature switch rather than invented as a new scheme: the
    /// settings store already answers it for every client, so there is
    /// nothing to migrate and no second place for "on" to live.
    /// </summary>
    private async Task<bool> IsOnAsync(CancellationToken ct)
        => string.Equals(await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == "feature.production").Select(s => s.Value).FirstOrDefaultAsync(ct),
            "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// LineId is null for the main output, which lives on the batch row itself.
    /// </summary>
    private sealed record Made(Guid? LineId, Guid ProductId, Guid? VariantId, string BatchNo, decimal Qty, decimal Value);
}
