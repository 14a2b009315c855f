using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Monitoring;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// EF/Postgres implementation of <see cref="IAffiliateService"/>: affiliate codes, referrals,
/// commissions, payouts and the program settings.
/// </summary>
public sealed partial class AffiliateService : IAffiliateService
{
    public async Task<IReadOnlyList<AffiliateCodeDto>> GetCodesAsync(Guid affiliateId, CancellationToken ct)
    {
        var rows = await _db.Coupons
            .AsNoTracking()
            .Where(c => c.AffiliateId == affiliateId)
            .OrderBy(c => c.CreatedAtUtc)
            .Select(c => new { Coupon = c, Redeemed = c.Redemptions.Count(r => r.Status != RedemptionStatus.Reversed) })
            .ToListAsync(ct);
        return rows.Select(r => MapCode(r.Coupon, r.Redeemed)).ToList();
    }

    public async Task<PagedResult<AffiliateReferralDto>> GetReferralsAsync(
        Guid? affiliateId, PageRequest page, CancellationToken ct)
    {
        var query = _db.AffiliateReferrals.AsNoTracking();
        // A null affiliateId leaves the query unfiltered, so referrals for every affiliate are
        // returned.
        if (affiliateId is { } id) query = query.Where(r => r.AffiliateId == id);

        var current = await query.CountAsync(ct);
        var rows = await query
            .OrderByDescending(r => r.ClickedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(r => new
            {
                Referral = r,
                Tenant = _db.Tenants.Where(t => t.Id == r.ConvertedTenantId).Select(t => t.Name).FirstOrDefault(),
                SubscriptionStatus = _db.TenantSubscriptions.Where(s => s.TenantId == r.ConvertedTenantId)
                    .Select(s => (SubscriptionStatus?)s.Status).FirstOrDefault(),
                Accrued = _db.AffiliateCommissions.Where(c => c.ReferralId == r.Id).Sum(c => (decimal?)c.Amount) ?? 0m,
            })
            .ToListAsync(ct);

        return new PagedResult<AffiliateReferralDto>(
            rows.Select(x => new AffiliateReferralDto(
                x.Referral.Id, x.Referral.Source, x.Tenant, x.SubscriptionStatus, x.Referral.ClickedAtUtc,
                x.Referral.ConvertedAtUtc, x.Accrued)).ToList(),
            current, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<PagedResult<AffiliateCommissionDto>> GetCommissionsAsync(
        Guid? affiliateId, PageRequest page, CancellationToken ct)
    {
        var query = _db.AffiliateCommissions.AsNoTracking();
        if (affiliateId is { } id) query = query.Where(c => c.AffiliateId == id);

        var projected = query
            .Select(c => new
            {
                Commission = c,
                Source = _db.AffiliateReferrals.Where(r => r.Id == c.ReferralId).Select(r => r.Source).FirstOrDefault(),
            });

        // The count runs on the projection, but the referral lookup does not filter rows, so it
        // equals the commission count.
        var current = await projected.CountAsync(ct);
        var rows = await projected
            .OrderByDescending(x => x.Commission.AccruedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);
        return new PagedResult<AffiliateCommissionDto>(
            rows.Select(x => MapCommission(x.Commission, x.Source)).ToList(),
            current, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>Payouts with the affiliate name, newest first.</summary>
    public async Task<PagedResult<AffiliatePayoutDto>> GetPayoutsAsync(
        Guid? affiliateId, PayoutStatus? status, bool openOnly, PageRequest page, CancellationToken ct)
    {
        // This is an inner join, so a payout whose AffiliateId has no matching affiliate row
        // appears in neither the count nor the page.
        var query = _db.AffiliatePayouts.AsNoTracking()
            .Join(_db.Affiliates.AsNoTracking(), p => p.AffiliateId, a => a.Id, (p, a) => new { p, a })
            .Where(x => affiliateId == null || x.p.AffiliateId == affiliateId)
            .Where(x => status == null || (int?)x.p.Status == (int?)status)
            .Where(x => !openOnly
                || (int)x.p.Status == (int)PayoutStatus.Requested
                || (int)x.p.Status == (int)PayoutStatus.Paid);

        // Counting before ordering and paging gives the total across every page, so the page count
        // stays correct even when the last page is partial or empty.
        var current = await query.CountAsync(ct);
        var rows = await query
            .OrderByDescending(x => x.p.RequestedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(x => new { Payout = x.p, Name = x.a.Name })
            .ToListAsync(ct);
        return new PagedResult<AffiliatePayoutDto>(
            rows.Select(x => MapPayout(x.Payout, x.Name)).ToList(),
            current, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<AffiliateProgramSettingsDto> GetProgramSettingsAsync(CancellationToken ct)
    {
        var settings = await _settings.GetAllAsync(ct);
        return new AffiliateProgramSettingsDto(
            ReadBool(settings, AffiliateSettingDefaults.Enabled),
            ReadBool(settings, AffiliateSettingDefaults.RequireApproval),
            ReadInt(settings, AffiliateSettingDefaults.DefaultRevShareBps, 2000, 0, 10000),
            ReadInt(settings, AffiliateSettingDefaults.RecurringMonthsCap, 12, 0, 600),
            ReadInt(settings, AffiliateSettingDefaults.CookieDays, 30, 1, 365),
            ReadInt(settings, AffiliateSettingDefaults.MinPayoutCents,
                AffiliateSettingDefaults.DefaultMinPayoutCents, 0, 1_000_000_000),
            ReadInt(settings, AffiliateSettingDefaults.HoldDays, 30, 0, 3650));
    }
}
