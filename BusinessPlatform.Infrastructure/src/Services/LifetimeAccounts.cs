/*
 * Builds a per-owner summary of active lifetime desktop licenses for admin lists. One query loads
 * the candidate licenses and a second resolves plan display names, then each owner's group is
 * reduced to one license. Owners without a match are absent from the result.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Admin siyahıları üçün owner-lərin aktiv ömürlük desktop lisenziyaları. Hər owner üçün cloud-müddəti ən uzun olanı
/// götürür (müddətsiz cloud ən uzun sayılır); bir neçə belə lisenziya varsa, ən son yaradılanı seçilir.</summary>
public static class LifetimeAccounts
{
    public static async Task<Dictionary<Guid, AdminLifetimeDto>> ForOwnersAsync(AppDbContext db, IReadOnlyCollection<Guid> ownerIds, CancellationToken ct)
    {
        if (ownerIds.Count == 0) return new Dictionary<Guid, AdminLifetimeDto>();
        var now = DateTimeOffset.UtcNow;
        // Global query filters are bypassed. A license counts as current when it has no expiry or
        // expires after now.
        var raw = await db.DesktopLicenses.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.OwnerUserId != null && ownerIds.Contains(l.OwnerUserId.Value) && l.Kind == 0 && l.Status == 0 && (l.ExpiresAtUtc == null || l.ExpiresAtUtc > now))
            .Select(l => new { Owner = l.OwnerUserId!.Value, l.Id, l.PlanCode, l.Entitlements, l.CloudServicesUntilUtc, l.CreatedAtUtc })
            .ToListAsync(ct);
        if (raw.Count == 0) return new Dictionary<Guid, AdminLifetimeDto>();
        var codes = raw.Select(k => k.PlanCode).Distinct().ToList();
        var planNames = await db.Plans.AsNoTracking().Where(p => codes.Contains(p.Code)).ToDictionaryAsync(p => p.Code, p => p.Name, ct);
        return raw.GroupBy(k => k.Owner).ToDictionary(g => g.Key, g =>
        {
            // A null cloud date sorts as MaxValue, so it beats any dated one. Equal dates fall
            // back to the newest creation time.
            var pick = g.OrderByDescending(x => x.CloudServicesUntilUtc ?? DateTimeOffset.MaxValue).ThenByDescending(x => x.CreatedAtUtc).First();
            // Unknown plan codes show the code itself as the name.
            var planName = planNames.GetValueOrDefault(pick.PlanCode, pick.PlanCode);
            var cloudAktiv = LifetimeCloud.IsOn(pick.Entitlements, pick.CloudServicesUntilUtc, now);
            // The cloud end date is reported only with the "cloudSync" entitlement.
            return new AdminLifetimeDto(pick.Id, pick.PlanCode, planName, cloudAktiv, pick.Entitlements.Contains("cloudSync") ? pick.CloudServicesUntilUtc : null);
        });
    }
}
