/*
 * Builds the read model for a production batch. It collects the product ids of the batch, its
 * ingredient lines and its by-product outputs, then loads their names and base-unit symbols in one
 * query each, scoped to the current business. It also resolves variant names, the warehouse name
 * and the other-cost account name. Stored other-cost JSON is parsed into cost inputs, lines and
 * outputs are ordered, and CanCancelAsync decides whether the batch can be cancelled.
 */
using System.Linq.Expressions;
using System.Text.Json;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductionService : IProductionService
{
    private async Task<ProductionDto> ToDtoAsync(ProductionBatch b, CancellationToken ct)
    {
        // Distinct keeps the id list free of repeats when the batch product also appears as an
        // ingredient or an output.
        var pids = b.Lines.Select(l => l.ProductId)
            .Concat(b.Outputs.Select(o => o.ProductId))
            .Append(b.ProductId)
            .Distinct().ToList();
        // IgnoreQueryFilters removes the global filters, so the explicit BusinessId check is what
        // limits these lookups to the current business. Ids that are not found later yield empty
        // names.
        var prods = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && pids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.BaseUnitId }).ToDictionaryAsync(p => p.Id, ct);
        var unitIds = prods.Values.Select(p => p.BaseUnitId).Distinct().ToList();
        var unitRows = await _db.Units.AsNoTracking().IgnoreQueryFilters()
            .Where(u => u.BusinessId == _db.CurrentBusinessId && unitIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Symbol, u.Kind }).ToListAsync(ct);
        // Unit id maps to symbol; an id with no match produces an empty unit text below.
        var units = unitRows.ToDictionary(u => u.Id, u => u.Symbol);
        var vnames = await VariantLineNames.LoadAsync(_db,
            b.Lines.Select(l => l.VariantId)
            .Concat(b.Outputs.Select(o => o.VariantId))
            .Append(b.VariantId), ct);
        var whName = await _db.Warehouses.AsNoTracking().IgnoreQueryFilters()
            .Where(w => w.BusinessId == _db.CurrentBusinessId && w.Id == b.WarehouseId)
            .Select(w => w.Name).FirstOrDefaultAsync(ct) ?? "";
        // Stays null when the batch has no account set or the account is not found.
        string? acctName = null;
        if (b.OtherCostAccountId is { } acctId)
            acctName = await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
                .Where(x => x.BusinessId == _db.CurrentBusinessId && x.Id == acctId)
                .Select(x => x.Name).FirstOrDefaultAsync(ct);
        List<ProductionCostInput> costs;
        // Null or empty text and JSON null all give an empty cost list.
        if (!string.IsNullOrEmpty(b.OtherCostsJson))
            costs = System.Text.Json.JsonSerializer.Deserialize<List<ProductionCostInput>>(b.OtherCostsJson, CostJson) ?? new();
        else costs = new();
        // Ordering by CreatedAtUtc and then Id gives outputs created at the same instant a stable
        // order across calls.
        var outputs = b.Outputs.OrderBy(o => o.CreatedAtUtc).ThenBy(o => o.Id).Select(o => new ProductionOutputDto(
            o.Id, o.ProductId, prods.TryGetValue(o.ProductId, out var op) ? op.Name : "",
            o.VariantId,
            o.VariantId is { } ovid ? vnames.GetValueOrDefault(ovid) : null,
            op is { BaseUnitId: var ou } && units.TryGetValue(ou, out var osu) ? osu : "",
            o.QtyBase, o.SharePercent, o.BatchNo, o.ExpiryDate, o.UnitCost, o.Value, null)).ToList();
        return new ProductionDto(
            b.Id, b.Number, b.Date, b.WarehouseId, whName, b.ProductId,
            prods.TryGetValue(b.ProductId, out var p) ? p.Name : "",
            b.VariantId,
            b.VariantId is { } vid ? vnames.GetValueOrDefault(vid) : null,
            units.TryGetValue(p?.BaseUnitId ?? Guid.Empty, out var us) ? us : "",
            b.QtyBase, b.BatchNo, b.ExpiryDate, b.IngredientCost, b.OtherCost, b.OutputValue, b.UnitCost,
            costs, b.OtherCostAccountId, acctName,
            b.Status, b.Note, b.CancelNote, b.CreatedAtUtc, b.CancelledAtUtc,
            b.Lines.OrderBy(l => l.CreatedAtUtc).ThenBy(l => l.Id).Select(l => new ProductionLineDto(
                l.Id, l.ProductId, prods.TryGetValue(l.ProductId, out var lp) ? lp.Name : "",
                l.VariantId, l.VariantId is { } vid2 ? vnames.GetValueOrDefault(vid2) : null,
                lp is { BaseUnitId: var u } && units.TryGetValue(u, out var su) ? su : "",
                l.BatchNo, l.ExpiryDate,
                l.QtyBase, l.UnitCost, l.Value)).ToList(),
            CanCancel: await CanCancelAsync(b, ct),
            ByProducts: outputs);
    }
}
