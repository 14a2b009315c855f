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

    public async Task<PagedResult<ProductionListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        // Only batches of the signed-in user's own branch are listed, so no per-document branch
        // guard is needed here, unlike GetAsync.
        var q = _db.ProductionBatches.AsNoTracking().Where(b => b.BranchId == _user.BranchId);
        var total = await q.CountAsync(ct);
        // Newest batch date first, with creation time breaking ties between batches of the same
        // day so the page order stays put. Page 3 of 20 skips 40 rows.
        var items = await q.OrderByDescending(b => b.BatchDate).ThenByDescending(b => b.CreatedAtUtc)
            .Skip((page.Page - 1) * page.PageSize).Take(page.PageSize)
            .Select(b => new ProductionListItem(
                b.Id, b.BatchNo, b.BatchDate, b.ProductId, b.VariantId, b.WarehouseId,
                b.PlannedQty, b.QtyBase, b.MaterialCost, b.Cost, b.YieldPct, b.Status, b.Notes))
            .ToListAsync(ct);
        return new PagedResult<ProductionListItem>(items, total, page.Page, page.PageSize);
    }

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

    public async Task<ProductionRecipeDto?> RecipeAsync(
        Guid productId, Guid? variantId, CancellationToken ct)
    {
        // A recipe with no variant applies to every variant of the product, and one with a variant
        // applies only to that variant. Only Consume components count as ingredients here.
        var lines = await _db.Recipes.AsNoTracking()
            .Where(r => r.IsActive && r.ProductId == productId)
            .Where(r => r.VariantId == null || r.VariantId == variantId)
            .Where(r => r.Status == RecipeStatus.Active)
            .Include(r => r.Components)
            .SelectMany(r => r.Components)
            .Where(c => c.Direction == RecipeDirection.Consume)
            .Select(c => new
            {
                c.InputProductId, c.InputVariantId, c.QtyBase, c.MaterialGroup,
                Name = c.InputProduct.Name, Item = c.InputProduct.ItemCode,
                Unit = c.InputProduct.UnitOfMeasure!.Name,
                Batched = c.InputProduct.IsBatched, c.InputProduct.PerishableDays,
            })
            .ToListAsync(ct);
        // Null means no active recipe at all, which callers can tell apart from a recipe that
        // lists nothing.
        if (lines.Count == 0) return null;

        var ingredients = lines.Select(l => new ProductionIngredientDto(
            l.InputProductId, l.InputVariantId, l.Name, l.Item, l.Unit,
            l.Batched ? ProductRule.Batched(l.InputProductId) : ProductRule.SingleStock,
            l.QtyBase, l.MaterialGroup, l.Batched, l.PerishableDays)).ToArray();

        // Each additional output converts through the same (provisional)
        // recipe quantity, but only for products that exist — a missing one
        // is reported against its own line when the batch is run.
        var ids = lines.Select(l => l.InputProductId).Distinct().ToArray();
        // Keyed by product id; an ingredient whose product has no row here is left out of the
        // other outputs below.
        var units = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, P = p.UnitConversion }).ToDictionaryAsync(x => x.Id, x => x.P, ct);
        // Only lines with no material group, and no variant or the requested variant, become other
        // outputs.
        var others = lines
            .Where(l => l.MaterialGroup == null &&
                (l.InputVariantId == null || l.InputVariantId == variantId) && units.ContainsKey(l.InputProductId))
            .Select(l => new ProductionOtherDto(
                l.InputProductId, l.InputVariantId, l.Name, l.Item, l.Unit,
                ProductRule.Batched(l.InputProductId), ToOutput(l.QtyBase, units[l.InputProductId]),
                l.Batched, l.PerishableDays))
            .ToArray();

        return new ProductionRecipeDto(ingredients, others);
    }

    private async Task<ProductionDto> ToDtoAsync(ProductionBatch b, CancellationToken ct)
    {
        var outputs = OutputsOf(b);
        // The main product is appended so its name and unit resolve from the same lookup as the
        // outputs.
        var ids = outputs.Select(o => o.ProductId).Append(b.ProductId).Distinct().ToArray();
        var byId = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, Unit = p.UnitOfMeasure!.Name, p.IsBatched }).ToDictionaryAsync(x => x.Id, ct);
        var varIds = outputs.Select(o => o.VariantId).Where(id => id != null).Distinct().ToArray();
        var varById = await _db.ProductVariants.AsNoTracking().Where(v => varIds.Contains(v.Id))
            .Select(v => new { v.Id, v.Name }).ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        // Old batches listed the cost row by row; new ones carry the value
        // of the stock they consumed.
        var costs = (JsonSerializer.Deserialize<MaterialCost[]>(b.CostBreakdown, CostJson) ?? [])
            .Select(c => new ProductionMaterialDto(
                c.Label,
                string.Equals(c.Kind, "Added", StringComparison.Ordinal)
                    ? MaterialCostSources.Consumed : c.Kind ?? MaterialCostSources.Consumed,
                c.Amount))
            .ToArray();
        // With no labour breakdown stored, the DTO carries no labour rows and an hourly rate of 0.
        // A wage of 30 for 45 minutes shows as 30 × 60 / 45 = 40.00 an hour.
        var labourDto = b.LabourBreakdown is null ? null : JsonSerializer.Deserialize<LabourCost>(b.LabourBreakdown, CostJson);

        // Shelf life is recovered as whole days between the batch date and the perishable date:
        // made on the 1st and perishable on the 8th gives 7. Without a perishable date it reads as
        // 0.
        return new ProductionDto
        {
            Id = b.Id, BatchNo = b.BatchNo, BatchDate = b.BatchDate,
            ProductId = b.ProductId, VariantId = b.VariantId,
            ProductName = byId.TryGetValue(b.ProductId, out var p) ? p.Name : "?",
            ProductUnit = p?.Unit, VariantName = varById.GetValueOrDefault(b.VariantId ?? Guid.Empty),
            WarehouseId = b.WarehouseId, PlannedQty = b.PlannedQty, QtyBase = b.QtyBase,
            MaterialCost = b.MaterialCost, OutputValue = b.OutputValue, Cost = b.Cost,
            UnitCost = Math.Round(b.Cost / b.QtyBase, 4), YieldPct = b.YieldPct,
            CostAccountId = b.CostAccountId, LabourCost = b.LabourCost,
            Labour = labourDto is null ? [] : new[] { new ProductionLabourDto(labourDto.Amount, labourDto.Minutes) },
            HourlyRate = labourDto is not null && labourDto.Minutes > 0
                ? Math.Round(labourDto.Amount * 60m / labourDto.Minutes, 2) : 0m,
            LaborAccountId = b.LaborAccountId,
            TotalCost = Math.Round(b.MaterialCost + b.LabourCost, 2),
            UnitProductionCost = b.QtyBase == 0 ? 0m : Math.Round((b.MaterialCost + b.LabourCost) / b.QtyBase, 4),
            PerishableDays = b.PerishableDate is { } d ? (int)(d.ToDateTime(TimeOnly.MinValue) - b.BatchDate.ToDateTime(TimeOnly.MinValue)).TotalDays : 0,
            ExpectedExpiryDate = b.PerishableDate,
            CostBreakdown = costs, Status = b.Status, Notes = b.Notes,
            LineId = b.JournalLineId, OutLineId = b.OutLineId,
            Result = new ProductionOutput(
                -1, b.ProductId, b.VariantId,
                byId.TryGetValue(b.ProductId, out var pp) ? pp.Name : "?", 0, b.BatchNo, b.BatchDate,
                b.QtyBase, b.Cost / b.QtyBase, b.Cost, b.LinkedPurchaseLineId, b.SourceSaleLine, b.PerishableDate,
                Math.Round(b.Cost / b.QtyBase, 4), false, false,
                b.PerishableDate == null ? null : (int)(b.PerishableDate.Value.ToDateTime(TimeOnly.MinValue) - DateTime.UtcNow).TotalDays),
            Outputs = outputs.Select(o => new ProductionOutput(
                -1, o.ProductId, o.VariantId, byId.TryGetValue(o.ProductId, out var op) ? op.Name : "?",
                0, o.BatchNo, b.BatchDate, o.Qty, o.Qty == 0 ? 0 : o.Value / o.Qty, o.Value, null, null, null, o.Value == 0 ? null : Math.Round(o.Value / o.Qty, 4), false, false, null))
                .ToArray(), CanCancel = await CanCancelAsync(b, ct) };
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
        // These are the ids of the stock-in lines this batch put on the shelf for this output, in
        // this warehouse.
        var made = await _db.StockMovements.AsNoTracking().Where(m =>
            m.SourceType == "Production" && m.SourceId == b.Id &&
            m.ProductId == o.ProductId && m.VariantId == o.VariantId && m.WarehouseId == b.WarehouseId)
            .SelectMany(m => m.Lines).Where(l => l.LineType == MovementLineType.StockIn).Select(l => l.Id).ToListAsync(ct);
        // Any stock-out or sale-issue line that draws on one of those stock-in lines, from a
        // movement that is not this production, means the made stock has left.
        return await _db.StockMovements.AsNoTracking().Where(m =>
            // A batch run inside a repack run shares its source document, so
            // the origin tag is what separates this batch's taking from the
            // sale's — Cancel removes only lines tagged with this id too.
            m.SourceType != "Production" && m.ProductId == o.ProductId && m.VariantId == o.VariantId &&
            m.WarehouseId == b.WarehouseId && (m.Origin == null || m.Origin == "Production:" + b.Id))
            .SelectMany(m => m.Lines)
            .AnyAsync(l => (l.LineType == MovementLineType.StockOut || l.LineType == MovementLineType.SaleIssue) &&
                made.Contains(l.LinkedPurchaseLineId!.Value), ct);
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
        if (input.PlannedQty <= 0) return Error.Validation("The batch size must be greater than zero.");
        // Both bounds are inclusive, and a missing value passes because a null matches neither
        // range.
        if (input.YieldPct is < 0 or > 100) return Error.Validation("Yield must be between 0 and 100%.");
        // 0 and 3650 are both allowed, and a missing shelf life passes.
        if (input.PerishableDays is < 0 or > 3650) return Error.Validation("Shelf life must be between 0 and 3,650 days.");

        var product = await _db.Products.Include(p => p.UnitOfMeasure)
            .FirstOrDefaultAsync(p => p.Id == input.ProductId, ct);
        if (product is null) return Error.Validation("Choose the product this batch makes.");
        // What's made for stock is a finished product; a supply buys and a
        // service never touches stock.
        if (product.Type != ProductType.Product)
            return Error.Validation(product.Name + " isn't a product you make for stock — record a promotion as expense, not a batch.");
        // A missing warehouse is rejected here; otherwise only its branch is kept, for the check
        // below.
        if ((await _db.Warehouses.AsNoTracking().Where(w => w.Id == input.WarehouseId)
            .Select(w => new { w.BranchId }).FirstOrDefaultAsync(ct)) is not { BranchId: var whBranch })
            return Error.Validation("The warehouse for the batch was not found.");
        // The warehouse has to belong to the same branch as the product being made.
        if (whBranch != product.BranchId)
            return Error.Validation("The batch warehouse belongs to another branch than " + product.Name + ".");
        // "Today" is the UTC date, not the shop's local date.
        if (input.BatchDate > DateOnly.FromDateTime(DateTime.UtcNow))
            return Error.Validation("A future-dated batch would mislabel every reading across the gap.");
        // Up to 14 days back is open to anyone; earlier dates need the Admin or Owner role.
        if (input.BatchDate < DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-14) && !_user.IsInRole(RoleNames.Admin, RoleNames.Owner))
            return Error.Validation("Backdating a batch more than 14 days needs an owner or a manager.");

        // Costs are resolved before numbering, so a bad cost row or account stops the batch before
        // any stock moves.
        var costed = await ResolveCostsAsync(input.Costs, input.AccountId, ct);
        if (costed.IsFailure) return costed.Error;

        // One input named twice is one ingredient split badly — it would
        // issue the stock twice while the recipe cost half of it, so the
        // booked value and the books disagree by exactly the repeated line.
        var seen = new HashSet<(Guid, Guid?)>();
        // Lines with no quantity are ignored, and a repeat is judged on product and variant
        // together.
        foreach (var ing in input.Ingredients.Where(i => i.Qty > 0))
            if (!seen.Add((ing.ProductId, ing.VariantId)))
                return Error.Validation("One ingredient is listed twice — use a single line for it.");

        // Numbered after every input is checked: the journal entries and the
        // stock movements all carry the same number.
        var batchNo = await _numbering.NextAsync(TransactionDocType.Production, ct);

        // The caller's list is copied rather than extended. The main product goes in as a Make
        // line, followed by every other output with a quantity above zero.
        var ing2 = new List<ProductionIngredientInput>(input.Ingredients);
        ing2.Add(new(input.ProductId, input.VariantId, input.PlannedQty, Role: RecipeDirection.Make.ToString()));
        ing2.AddRange(input.OtherOutputs.Where(o => o.QtyBase > 0).Select(o =>
            new ProductionIngredientInput(o.ProductId, o.VariantId, o.QtyBase, null, o.Role ?? RecipeDirection.Make.ToString())));
        var issue = await _inventory.IssueProductionAsync(batchNo, input.BatchDate, input.WarehouseId,
            ing2, "Production", null, Guid.Empty, ct);
        // A shortage is recognised only by this exact, case-sensitive text in the inventory error;
        // every other failure is returned as it came.
        if (issue.IsFailure)
        {
            // The missing ingredient is the one real fact, with what's
            // actually there beside it.
            if (issue.Error.Message.Contains("not enough stock", StringComparison.Ordinal))
                return await ShortAsync(product.Name, input.ProductId, input.VariantId,
                    input.WarehouseId, input.PlannedQty, issue.Error, ct);
            return issue.Error;
        }

        decimal qty;
        // An entered base quantity is used as given. Otherwise the planned quantity is converted
        // through the product's unit.
        if (input.QtyBase is decimal entered)
        {
            // With a base unit set, the planned quantity has to be whole: 2.5 is refused, 3 is
            // accepted.
            if (product.BaseUomId is not null && input.PlannedQty % 1 != 0)
            {
                return Error.Validation("This product is stocked in the smallest weighable — enter " + ProductRule.WholeUnitWord + " as a whole number, or switch it to Each in its details.");
            }
            qty = entered;
        }
        else
            qty = await _inventory.ConvertToUnitToBaseAsync(input.ProductId, input.PlannedQty,
                product.UnitOfMeasureId, ct);

        // What reached each output, derived from its share so the last one
        // soaks the rounding. A main alone is the batch's own rounded total.
        var outs = await _db.ProductionOutputs.AsNoTracking().Where(o => o.ProductionBatchId == issue.Value.Batch.Id)
            .Where(o => o.Role != RecipeDirection.Consume.ToString()).OrderByDescending(o => o.CreatedAtUtc).ToListAsync(ct);
        // Child outputs other than Consume rows, newest first.
        var units = outs.Select(o => new ProductionOutput(
            o.ProductId, o.VariantId, o.Role ?? RecipeDirection.Make.ToString(), o.QtyBase, o.Value, o.BatchNo, o.PerishableDate)).ToList();
        // The main output always sits at index 0. Its value is the allocated cost when one is
        // given, otherwise the batch cost rounded to 2 places.
        units.Insert(0, new(input.ProductId, input.VariantId, RecipeDirection.Make.ToString(), qty, input.AllocatedCost ?? Math.Round(issue.Value.BatchCost, 2), batchNo, PerishableDate: input.PerishableDate));

        var unitCost = await _inventory.BaseUnitCostAsync(input.ProductId, input.VariantId, ct);
        // The margin both ways and how many the same raw material yields
        // as a batchable than as its single.
        var resolution = BatchResolver.Resolve(issue.Value.BatchCost, qty, unitCost,
            input.CostingMethod, input.ConversionFactor, input.ProfitMarginPct);
        // A selling price fills in the margin only when no margin was entered and the price is
        // above zero.
        if (!input.ProfitMarginPct.HasValue && input.SellingPrice is { } price && price > 0)
            resolution = BatchResolver.Resolve(issue.Value.BatchCost, qty, unitCost,
                input.CostingMethod, input.ConversionFactor, CostEngine.DeriveMarginPct(resolution.CostPerBatch, price));
        if (!input.MarginPct.HasValue && input.SellingPriceBatch is { } bPrice && bPrice > 0)
        {
            // Fold the suggested per-unit margin into the defaults above so a
            // biscuit row sold in packets skips the margin this earned again.
            var marginPer = CostEngine.DeriveMarginPct(resolution.CostPerBatch / qty, bPrice);
            // The margin is grossed up on cost: a batch cost of 80 at 20% becomes 80 + 80 × 20 /
            // 80 = 100. Keeping it below 100 avoids dividing by zero.
            if (marginPer is > 0 and < 100)
                resolution = new BatchResolution(qty,
                    resolution.CostPerBatch + resolution.CostPerBatch * marginPer / (100m - marginPer),
                    resolution.CostPerIndividualUnit, marginPer, resolution.BatchCheaper);
        }
        var revenue = BatchResolver.Revenue(
            input.MarginPct ?? resolution.MarginPct,
            resolution.CostPerBatch > 0 ? Math.Round(qty * (input.SellingPriceBatch ?? input.SellingPrice ?? 0m) / resolution.CostPerBatch, 3) : 0);

        // Material cost and cost both start as the full cost of the consumed stock.
        var b = new ProductionBatch
        {
            BatchNo = batchNo, BatchDate = input.BatchDate, ProductId = input.ProductId,
            VariantId = input.VariantId, WarehouseId = input.WarehouseId,
            PlannedQty = input.PlannedQty, QtyBase = qty,
            MaterialCost = issue.Value.BatchCost, Cost = issue.Value.BatchCost,
            YieldPct = input.YieldPct, CostBreakdown =
                resolution.Extend(qty * (input.UnitValue ?? unitCost), qty, units,
                    issue.Value.Lines, issue.Value.MaterialCosts).ToJson(),
            LabourBreakdown = input.Labour is { } l
                ? System.Text.Json.JsonSerializer.Serialize(new LabourCost(null, l.Unit, l.Minutes, l.Amount))
                : null,
            LabourCost = input.Labour?.Amount ?? 0m,
            LaborAccountId = input.Labour?.AccountId,
            CostAccountId = input.AccountId, Notes = input.Notes, Labour = input.Labour,
            PerishableDate = input.PerishableDate ?? (input.PerishableDays is > 0 and var d ? input.BatchDate.AddDays(d) : null),
        };
        // Skip(1) drops the main row, which is stored on the batch itself. Take keeps at most
        // MaxByProducts (10) child outputs.
        foreach (var e in resolution.Extend(qty * (input.UnitValue ?? unitCost), qty, units, issue.Value.Lines, issue.Value.MaterialCosts)
            .Skip(1).Take(MaxByProducts))
            b.Outputs.Add(new ProductionBatchOutput { ProductId = e.ProductId, VariantId = e.VariantId, BatchNo = batchNo, QtyBase = e.QtyBase, Value = e.Value, PerishableDate = e.PerishableDate });

        // Labour is cash the shop handed over, not stock it consumed, so it
        // rides in its own journal lines: against the ledger that paid it
        // when there is one, otherwise against inventory.
        var noInclude = costed.Value.Account is null || costed.Value.Rows.Count == 0;
        // Paid costs are folded into inventory when the caller asks for it, or when there is no
        // paying account or no cost row.
        var folded = input.FoldIntoInventory || noInclude;
        // The entry is posted with the batch's own number, so the ledger and the stock movements
        // share one number.
        await _journal.PostAsync(new LedgerEntryRequest(FinanceDocType.Production, batchNo,
            input.BatchDate, "Production batch " + batchNo,
            [.. (folded ? BatchResolver.LedgerLines(issue.Value.BatchCost, qty, batchNo,
                input.CostingMethod, input.SellingPrice, input.ConversionFactor, input.ProfitMarginPct,
                revenue, units, issue.Value.MaterialCosts, costed.Value.Amount, input.SellingPriceBatch)
                    .Prepend(new LedgerLine(AccountCodes.Inventory, Debit: costed.Value.Amount, Memo: "Paid with the batch",
                        AccountId: costed.Value.Account?.Id, PartyType: AccountPartyTypes.Supplier, PartyId: costed.Value.Account?.PartnerId))
             : BatchResolver.LedgerLines(issue.Value.BatchCost, qty, batchNo,
                input.CostingMethod, input.SellingPrice, input.ConversionFactor, input.ProfitMarginPct,
                revenue, units, issue.Value.MaterialCosts, 0, input.SellingPriceBatch))
            .Concat(input.Labour is { Amount: > 0 } wage
                ? (wage.AccountId is { } source
                    ? [new LedgerLine(AccountCodes.SalariesWagesExpense, Debit: wage.Amount, Memo: "Wage",
                        AccountId: source, PartyType: AccountPartyTypes.Employee, PartyId: wage.PartyId),
                       new LedgerLine(AccountCodes.CashOnHand, Credit: wage.Amount, Memo: "Paid in cash to the person who made it",
                        AccountId: source)]
                    : [new LedgerLine(AccountCodes.SalariesWagesExpense, Debit: wage.Amount, Memo: "Wage for making the batch",
                        PartyType: AccountPartyTypes.Employee, PartyId: wage.PartyId),
                       new LedgerLine(AccountCodes.Inventory, Credit: wage.Amount, Memo: "Goes no further — no account paid it")])
                : [])],
            input.BranchId ?? _user.BranchId, _user.StaffId, input.CostingMethod.ToString()), ct);

        // The account a cost row names has to be funded whenever this batch
        // is cancelled.
        b.RequiredBankBalance = costed.Value is { Amount: > 0, Account: { Id: var costAccount } }
            ? new RequiredBankBalance(v => v == costAccount, costed.Value.Amount, batchNo)
            : null;

        // The batch row is saved in the same transaction as the stock and the journal, so all of
        // them commit or roll back together.
        _db.ProductionBatches.Add(b);
        await _db.SaveChangesAsync(ct);

        return Result.Success(await ToDtoAsync(b, ct));
    }

    #region Batch cost allocation

    /// <summary>
    /// Splits what the batch actually cost between the job and whatever else
    /// came out of it. The quantity decides: each other output earns its way
    /// in at the main product's own unit cost.
    /// </summary>
    private async Task<Result<(decimal BatchCost, List<(ProductionByProductInput Row, decimal? Pct, decimal Value)> ByProductRows)>> SplitAsync(
        decimal batchCost, decimal mainQty, Guid mainProductId, Guid? mainVariantId,
        IReadOnlyList<ProductionByProductInput> others,
        Dictionary<Guid, Product> products, CancellationToken ct)
    {
        var live = others.Where(o => o.QtyBase > 0).ToArray();
        if (live.Length == 0) return Result.Success((batchCost * mainQty / mainQty, others.Select(o => (o, (decimal?)null, 0m)).ToList()));

        if (live.Length > MaxByProducts) return Error.Validation($"Up to {MaxByProducts} by-products can be booked per batch.");
        if (live.Any(o => o.SecondarySalePrice is not (null or >= 0))) return Error.Validation("A by-product's selling price can't be negative.");
        if (live.Any(o => o.ProductId == mainProductId && (o.VariantId ?? Guid.Empty) == (mainVariantId ?? Guid.Empty)))
            return Error.Validation("The same product can't be both the main output and a by-product of one batch.");
        if (live.GroupBy(o => (o.ProductId, o.VariantId ?? Guid.Empty)).Any(g => g.Count() > 1))
            return Error.Validation("The same by-product is listed twice on one batch.");

        var unitCost = await _inventory.BaseUnitCostAsync(mainProductId, mainVariantId, ct);
        var rows = new List<(ProductionByProductInput Row, decimal? Pct, decimal Value)>();
        var attributed = 0m;
        foreach (var o in live)
        {
            if (!products.TryGetValue(o.ProductId, out var p)) return Error.Validation("A by-product product is missing.");
            var qty = p.UnitConversion == 1m ? o.QtyBase : await _inventory.ConvertToWholeAsync(o.ProductId, o.QtyBase, ct);
            var value = Math.Round(qty * unitCost, 2, MidpointRounding.AwayFromZero);
            attributed += value;
            rows.Add((o, null, value));
        }
        // The main product never goes negative from a written-off by-product.
        var cap = Math.Max(0m, batchCost - (batchCost * mainQty / mainQty));
        if (attributed > cap) return Error.Validation($"The by-products are worth {attributed:N2} at {mainProductId}'s unit cost, more than the whole batch's {batchCost:N2} — check their quantities.");
        return Result.Success((batchCost - attributed, rows));
    }
    #endregion

    /// <summary>
    /// The batch's ingredients have left the shop to feed it; this brings
    /// them back at their own cost. The outputs come off their own movement
    /// in the same breath rather than being trusted to a second request, so
    /// there's no window where stock exists that no batch accounts for.
    /// </summary>
    public Task<Result<ProductionDto>> CancelAsync(Guid id, string? reason, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, reason, token), ct);

    private async Task<Result<ProductionDto>> CancelCoreAsync(Guid id, string? reason, CancellationToken ct)
    {
        // Loaded with tracking because its status is changed and saved below.
        var b = await _db.ProductionBatches.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (b is null) return Error.NotFound("Production batch not found.");
        if (await _branch.GuardDocumentAsync(b.BranchId, ct) is { } denied) return denied;
        // An already-cancelled batch gets its own conflict message before the general cancellation
        // check runs.
        if (b.Status == DocumentStatus.Cancelled) return Error.Conflict("This batch was already cancelled.");
        if (!await CanCancelAsync(b, ct))
            return Error.Conflict("Some of what this batch made has since been sold, damaged or moved — it can't be taken back out cleanly.");

        // Every unit of the batch, main first, so an old main-only batch
        // reverses exactly as it always did.
        var made = OutputsOf(b);
        // This undoes the movements recorded under this batch as their source.
        var undone = await _inventory.RevertSourceAsync("Production", b.Id, ct);
        foreach (var o in made)
        {
            // Each output, main first, is posted as a "Production Correction" with a unit cost of
            // 0.
            var result = await _inventory.ReceiveDirectAsync(o.ProductId, o.VariantId, b.WarehouseId,
                o.Qty, DateTime.UtcNow, "Production Correction", b.Id, unitCost: 0m, null, ct);
            // A validation error passes through unchanged; any other failure is reported as a
            // validation error with the same message.
            if (result.Code == ErrorCodes.Validation) return result.Error;
            if (result.IsFailure) return Error.Validation(result.Error.Message);
        }
        if (!undone && !string.IsNullOrWhiteSpace(reason) && made.Count > 0)
            _db.StockMovements.Where(m => m.SourceType == "Production" && m.SourceId == b.Id)
                .ExecuteUpdate(m => m.SetProperty(x => x.Notes, "Cancelled: " + reason.Trim()));

        // The status change is saved together with the reversing entries when SaveChangesAsync
        // runs below.
        b.Status = DocumentStatus.Cancelled;
        await _journal.PostAsync(new LedgerEntryRequest(FinanceDocType.Production, b.BatchNo, DateOnly.FromDateTime(DateTime.UtcNow),
            "Production batch " + b.BatchNo + " cancelled" + (reason is null ? null : " — " + reason.Trim()),
            [.. BatchResolver.Reverse(MaterialCost.Parse(b.CostBreakdown)),
             // Booked against the same party as the original entry.
             new LedgerLine(AccountCodes.Inventory, Credit: b.MaterialCost, Memo: "Batch cancelled",
                AccountId: b.CostAccountId, PartyType: AccountPartyTypes.Supplier, PartyId: _db.FinancialAccounts.Where(a => a.Id == b.CostAccountId).Select(a => a.PartnerId).FirstOrDefault())],
            b.BranchId, linkedTransactionId: b.JournalLineId), ct);

        // The labour leg, if there was one, comes back off the employee — not
        // off the shop. Reversed branch-agnostically so a since-closed
        // operating branch still writes off.
        if (b.LabourCost is > 0 and var labour)
            await _journal.PostBranchAgnosticAsync(new LedgerEntryRequest(FinanceDocType.Production,
                b.BatchNo + "-LC", DateOnly.FromDateTime(DateTime.UtcNow),
                "Wage reversed — production batch " + b.BatchNo,
                [new LedgerLine(AccountCodes.SalariesWagesExpense, Credit: labour, Memo: "Wage reversed",
                    PartyType: AccountPartyTypes.Employee, PartyId: _db.StaffLedgerAccounts.FirstOrDefault(a => a.LaborAccountId == b.LaborAccountId)?.StaffId),
                 new LedgerLine(AccountCodes.AccountsPayableEmployees, Debit: labour, Memo: "Wage reversed",
                    AccountId: b.LaborAccountId)],
                b.BranchId, linkedTransactionId: b.JournalLineId), ct);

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
    /// A short batch reads far more plainly as "you're a box and a half of
    /// packets short" than as the stock ledger's own wording for the same
    /// fact.
    /// </summary>
    private async Task<Error> ShortAsync(string name, Guid productId, Guid? variantId,
        Guid warehouseId, decimal needed, Error cause, CancellationToken ct)
    {
        // Only the product type is read here, to choose the wording.
        var up = ProductRule.For(await _db.Products.Where(p => p.Id == productId).Select(p => p.Type).FirstOrDefaultAsync(ct));
        var line = "None of " + up.N.Demonstrative + " in " + (up.N.Plural ? "the " + name + " on hand in that warehouse" : name + " on hand in that warehouse") + ".";

        // An error already marked "shortBy" is returned as it is. Otherwise the shortfall is
        // needed minus what inventory reported: needing 10 with 4 reported gives a shortfall of 6.
        var short_ = cause.Detail == "shortBy" ? cause : Error.Validation(string.Join(" ",
            [name + " is " + BaseQty.Howmuch(needed - cause.DetailDec) + " short of what this needs.",
             cause.Message.Contains(line) ? cause.Message : line]).Trim()) with
        { Code = ErrorCodes.InsufficientStock, Detail = "shortBy", DetailDec = needed - cause.DetailDec };
        return short_;
    }

    /// <summary>
    /// LineId is null for the main output, which lives on the batch row itself.
    /// </summary>
    private sealed record Made(Guid? LineId, Guid ProductId, Guid? VariantId, string BatchNo, decimal Qty, decimal Value);
}
