/*
 * Builds a sign-up activation funnel for platform admins, counting how many recent subscription
 * owners reached each onboarding step. One method first picks the owner cohort, then loads those
 * owners' non-deleted businesses and checks each step per business. Business hits are mapped back
 * to owners and counted once per owner. The paid step is counted from subscription payments, not
 * from businesses.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Platform-team metrics, read outside the tenant query filter. Demo owners and
/// affiliates without a shop of their own are excluded.
/// </summary>
public sealed partial class PlatformAdminService : IPlatformAdminService
{
    public async Task<ActivationFunnelDto> GetActivationFunnelAsync(int days, CancellationToken ct)
    {
        // Keeps the window between 7 and 365 days, so 3 becomes 7 and 1000 becomes 365.
        days = Math.Clamp(days, 7, 365);
        var since = DateTimeOffset.UtcNow.AddDays(-days);
        var demoOwners = DemoAccounts.OwnerIds(_db);

        // The cohort is owners with a subscription created in the window, minus demo owners and
        // minus affiliates who have no business.
        var owners = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= since && !demoOwners.Contains(s.OwnerUserId))
            .Where(s => !_db.Affiliates.Any(a => a.UserId == s.OwnerUserId
                && !_db.Businesses.Any(b => b.OwnerUserId == s.OwnerUserId)))
            .Select(s => s.OwnerUserId).Distinct().ToListAsync(ct);

        // Owners whose businesses are all deleted still count as signed up but drop out of every
        // later step except paid.
        var businesses = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && owners.Contains(b.OwnerUserId))
            .Select(b => new { b.Id, b.OwnerUserId }).ToListAsync(ct);
        var ownerOf = businesses.ToDictionary(b => b.Id, b => b.OwnerUserId);
        var ids = businesses.Select(b => b.Id).ToList();

        var withProduct = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(x => ids.Contains(x.BusinessId) && !x.IsDeleted)
            .Select(x => x.BusinessId).Distinct().ToListAsync(ct);

        var withParty = await _db.Parties.IgnoreQueryFilters().AsNoTracking()
            .Where(x => ids.Contains(x.BusinessId) && !x.IsSystemWalkIn && !x.IsDeleted)
            .Select(x => x.BusinessId).Distinct().ToListAsync(ct);

        // This stays an unexecuted query; the three queries below each run it separately against
        // the database.
        var validSales = _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(x => ids.Contains(x.BusinessId) && x.Status != Domain.Enums.DocumentStatus.Voided);

        var withSale = await validSales.Select(x => x.BusinessId).Distinct().ToListAsync(ct);
        // An invoice counts as credit only if more than 0.005 is still unpaid, so a leftover of
        // 0.005 or less counts as settled.
        var withCredit = await validSales.Where(x => x.GrandTotal - x.PaidAmount > 0.005m)
            .Select(x => x.BusinessId).Distinct().ToListAsync(ct);

        // A business with three sales on a single date fails this check; two sales on two
        // different dates pass.
        var withSecondDay = await validSales.GroupBy(x => x.BusinessId)
            .Where(g => g.Select(x => x.Date).Distinct().Count() >= 2)
            .Select(g => g.Key).ToListAsync(ct);

        var withPurchase = await _db.Purchases.IgnoreQueryFilters().AsNoTracking()
            .Where(x => ids.Contains(x.BusinessId) && x.Status != Domain.Enums.DocumentStatus.Voided)
            .Select(x => x.BusinessId).Distinct().ToListAsync(ct);

        // Counts distinct owners with a verified payment, so a paying owner without a shop can
        // still count here.
        var paid = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == Domain.Enums.PaymentVerificationStatus.Verified && owners.Contains(p.Subscription.OwnerUserId))
            .Select(p => p.Subscription.OwnerUserId).Distinct().CountAsync(ct);

        // Turns business ids into a count of distinct owners. An owner with two shops that both
        // have products counts once.
        int Cohort(List<Guid> businessIds) => businessIds.Select(id => ownerOf[id]).Distinct().Count();

        return new ActivationFunnelDto(days,
        [
            new FunnelStepDto("signedUp", owners.Count),
            new FunnelStepDto("shopOpened", businesses.Select(b => b.OwnerUserId).Distinct().Count()),
            new FunnelStepDto("product", Cohort(withProduct)),
            new FunnelStepDto("party", Cohort(withParty)),
            new FunnelStepDto("sale", Cohort(withSale)),
            new FunnelStepDto("purchase", Cohort(withPurchase)),
            new FunnelStepDto("credit", Cohort(withCredit)),
            // Sales on at least two distinct dates stand in for "came back a second day".
            new FunnelStepDto("secondDay", Cohort(withSecondDay)),
            new FunnelStepDto("paid", paid),
        ]);
    }
}
