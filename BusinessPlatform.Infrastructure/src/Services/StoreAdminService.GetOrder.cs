using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BusinessPlatform.Application.Catalog;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    public async Task<Result<StorefrontOrderContext>> GetOrderAsync(Guid id, CancellationToken ct)
    {
        var order = await _db.StorefrontOrders.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (order == null) return Error.NotFound("Order not found.");

        var s = await _settings.GetAsync(ct);
        // The customer's reward points and account balance. Null when no party row matches,
        // in which case both stay at 0.
        var party = await _db.Parties.AsNoTracking().Where(p => p.Id == order.PartyId)
            .Select(p => new { p.RewardPoints, p.Balance }).FirstOrDefaultAsync(ct);
        // With membership off the balance reports 0 even when the party holds points, which also
        // forces the redeem value to 0.
        var balancePoints = s.EnableMembership ? party?.RewardPoints ?? 0 : 0;

        // Remaining sellable stock for each distinct product / variant on the order.
        var productIds = order.Lines.Select(l => l.ProductId).Distinct().ToList();
        var kindRows = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).Select(p => new { p.Id, p.Kind, p.IsService }).ToDictionaryAsync(p => p.Id, p => p, ct);
        var free = await StorefrontStock.FreeAsync(_db,
            order.Lines.Select(l => (l.ProductId, l.VariantId)).Distinct().ToList(), order.Id, ct);
        var stock = order.Lines.Select(l => (l.ProductId, l.VariantId)).Distinct().Select(key =>
        {
            // The indexer throws if a product on the order has no row; filters are ignored at the
            // query above so products hidden by global query filters still resolve here.
            var k = kindRows[key.ProductId];
            // A service carries no stock, so it is untracked; everything else shows its free
            // stock, or 0 when the lookup has no row for it.
            return new StorefrontLineStock(key.ProductId, key.VariantId,
                free.TryGetValue(key, out var f) ? f : 0m, !k.IsService);
        }).ToList();

        // Each reward point is worth RedeemValue; points count only when positive and at or above the redeem floor.
        var redeemable = s.EnableMembership && balancePoints > 0 && s.RewardRedeemValue > 0 && balancePoints >= s.RewardMinRedeemPoints ? balancePoints : 0;
        // Rounds toward zero so the cash value never exceeds the points' worth: 37 points at 0.125
        // gives 4.625, shown as 4.62.
        var redeemValue = redeemable > 0 ? Math.Round(redeemable * s.RewardRedeemValue, 2, MidpointRounding.ToZero) : 0m;

        var orderDto = await MapAsync(order, ct);
        var itemRates = await ItemTaxRatesAsync(order, ct);
        // The tax flag is true only for Inclusive computation; the account balance falls
        // back to 0 when no party row matched.
        return Result.Success(new StorefrontOrderContext(orderDto, stock, s.EnableMembership, balancePoints, s.RewardRedeemValue, redeemValue, s.VatEnabled, s.DefaultTaxRate, s.TaxComputation == TaxComputation.Inclusive, party?.Balance ?? 0m, itemRates));
    }
}
