/*
 * Turns affiliate coupon codes into referral data. PrimaryCodesAsync maps each affiliate id to the
 * code of its earliest-created coupon. ResolveAsync normalizes a code, finds its coupon joined to
 * the owning affiliate, optionally records a click, and returns discount details only when the
 * code qualifies.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>
    /// Affiliates without coupons are absent from the result, and an empty id list yields an empty
    /// dictionary.
    /// </summary>
    public async Task<Dictionary<Guid, string>> PrimaryCodesAsync(
        IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        var rows = await _db.Coupons.AsNoTracking()
            .Where(c => c.AffiliateId != null
                        && ids.Contains(c.AffiliateId.Value))
            .OrderBy(c => c.CreatedAtUtc)
            .Select(c => new { AffiliateId = c.AffiliateId!.Value, c.Code })
            .ToListAsync(ct);

        // Rows arrive ordered by creation time, so First keeps each affiliate's oldest coupon:
        // coupons "A1" then "A2" give "A1".
        return rows.GroupBy(r => r.AffiliateId)
                   .ToDictionary(g => g.Key, g => g.First().Code);
    }

    public async Task<ReferralResolveDto> ResolveAsync(
        string code, bool countClick, CancellationToken ct = default)
    {
        var normalized = Normalize(code);
        // A code that normalizes to empty returns before any database query.
        if (normalized.Length == 0)
        {
            return new ReferralResolveDto(false, normalized, null, null, null, null);
        }

        var settings = await GetSettingsAsync(ct);

        // The inner join drops coupons with no affiliate. Stored codes must already be in
        // normalized form to match.
        var match = await _db.Coupons.AsNoTracking()
            .Join(_db.Affiliates.AsNoTracking(),
                c => c.AffiliateId,
                a => (Guid?)a.Id,
                (c, a) => new { c, a })
            .Where(x => x.c.Code == normalized)
            .Select(x => new
            {
                x.c.Id, x.c.Type, x.c.Value, x.c.AppliesToCycle, x.c.IsActive,
                x.c.ValidUntilUtc, AffiliateId = x.a.Id, Name = x.a.Name,
                Status = x.a.Status
            })
            .FirstOrDefaultAsync(ct);

        if (match is null)
        {
            return new ReferralResolveDto(false, normalized, null, null, null, null);
        }

        // The click is counted even when the checks below reject the code.
        if (countClick)
        {
            await RecordClickAsync(match.AffiliateId, ct);
        }

        // ValidUntilUtc is inclusive, and null means the code never expires.
        var attributable = settings.Enabled
            && match.IsActive
            && match.Status == AffiliateStatus.Approved
            && (match.ValidUntilUtc == null
                || match.ValidUntilUtc >= DateTimeOffset.UtcNow);

        return attributable
            ? new ReferralResolveDto(true, normalized, match.Name,
                                     match.Type, match.Value, match.AppliesToCycle)
            : new ReferralResolveDto(false, normalized, null, null, null, null);
    }
}
