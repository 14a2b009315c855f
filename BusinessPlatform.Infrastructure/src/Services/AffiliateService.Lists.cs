/*
 * Read-side queries of the affiliate service: an affiliate's coupon codes, paged referrals,
 * commissions and payouts, and the programme settings built from key/value rows. Each query reads
 * without tracking. Paged lists count the filtered set before applying Skip/Take, and show newest
 * rows first, while codes are listed oldest first. Database rows are turned into DTOs by MapCode,
 * MapCommission and MapPayout after loading. The settings loader parses each stored string with
 * its own fallback.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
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
    public async Task<IReadOnlyList<AffiliateCodeDto>> ListCodesAsync(Guid affiliateId, CancellationToken ct)
    {
        // Reversed redemptions are excluded from the count, which the database works out per
        // coupon as a correlated subquery.
        var rows = await _db.Coupons
            .AsNoTracking()
            .Where(c => c.AffiliateId == affiliateId)
            .OrderBy(c => c.CreatedAtUtc)
            .Select(c => new { Coupon = c, Redeemed = c.Redemptions.Count(r => r.Status != CouponRedemptionStatus.Reversed) })
            .ToListAsync(ct);
        // Mapping runs after ToListAsync, so MapCode executes in memory and never has to be
        // translated to SQL.
        return rows.Select(r => MapCode(r.Coupon, r.Redeemed)).ToList();
    }

    public async Task<PagedResult<AffiliateReferralDto>> ListReferralsAsync(
        Guid? affiliateId, PageRequest page, CancellationToken ct)
    {
        var query = _db.AffiliateReferrals.AsNoTracking();
        // A null affiliateId leaves the filter off, so referrals from every affiliate are listed.
        if (affiliateId is { } id) query = query.Where(r => r.AffiliateId == id);

        // The count is taken before Skip/Take, so it is the total across all pages for the pager,
        // not the size of this page.
        var current = await query.CountAsync(ct);
        // Plan and status come from the referred user's first subscription with no ordering, and
        // are null when there is none; the status cast to nullable keeps that case null instead of
        // the enum default. Casting Amount to decimal? makes Sum over no commissions give null,
        // which becomes 0m.
        var rows = await query
            .OrderByDescending(r => r.CreatedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(r => new
            {
                Referral = r,
                PlanName = _db.Subscriptions.Where(s => s.OwnerUserId == r.ReferredUserId).Select(s => s.Plan.Name).FirstOrDefault(),
                SubscriptionStatus = _db.Subscriptions.Where(s => s.OwnerUserId == r.ReferredUserId)
                    .Select(s => (SubscriptionStatus?)s.Status).FirstOrDefault(),
                Accrued = _db.AffiliateCommissions.Where(c => c.ReferralId == r.Id).Sum(c => (decimal?)c.Amount) ?? 0m,
            })
            .ToListAsync(ct);

        return new PagedResult<AffiliateReferralDto>(
            rows.Select(x => new AffiliateReferralDto(
                x.Referral.Id, x.Referral.AffiliateId, x.Referral.ReferredUserId, x.Referral.ReferredEmail, x.Referral.Code,
                x.Referral.CreatedAtUtc, x.Referral.ConvertedAtUtc, x.SubscriptionStatus, x.PlanName, x.Accrued)).ToList(),
            current, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<PagedResult<AffiliateCommissionDto>> ListCommissionsAsync(
        Guid? affiliateId, PageRequest page, CancellationToken ct)
    {
        var query = _db.AffiliateCommissions.AsNoTracking();
        if (affiliateId is { } id) query = query.Where(c => c.AffiliateId == id);

        // Name and Email are subqueries, so a commission whose affiliate or referral row is
        // missing still appears, with null in that field.
        var projected = query
            .Select(c => new
            {
                Commission = c,
                Name = _db.Affiliates.Where(a => a.Id == c.AffiliateId).Select(a => a.Name).FirstOrDefault(),
                Email = _db.AffiliateReferrals.Where(r => r.Id == c.ReferralId).Select(r => r.ReferredEmail).FirstOrDefault(),
            });

        var current = await projected.CountAsync(ct);
        var rows = await projected
            .OrderByDescending(x => x.Commission.CreatedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);
        // A single timestamp is captured so that every row on the page is mapped against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        return new PagedResult<AffiliateCommissionDto>(
            rows.Select(x => MapCommission(x.Commission, x.Name, x.Email, now)).ToList(),
            current, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>Payouts with the affiliate name, newest first.</summary>
    public async Task<PagedResult<AffiliatePayoutDto>> ListPayoutsAsync(
        Guid? affiliateId, PayoutStatus? status, PageRequest page, CancellationToken ct, bool openOnly = false)
    {
        // The inner join drops payouts that have no matching affiliate row. Null affiliateId or
        // status turns that filter off. With openOnly set, only Requested or Approved payouts
        // remain; when combined with status, both conditions must hold.
        var query = _db.AffiliatePayouts.AsNoTracking()
            .Join(_db.Affiliates.AsNoTracking(), p => p.AffiliateId, a => a.Id, (p, a) => new { p, a })
            .Where(x => affiliateId == null || x.p.AffiliateId == affiliateId)
            .Where(x => status == null || (int?)x.p.Status == (int?)status)
            .Where(x => !openOnly
                || (int)x.p.Status == (int)PayoutStatus.Requested
                || (int)x.p.Status == (int)PayoutStatus.Approved);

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

    /// <summary>The stored programme terms; a key never saved (or unreadable) keeps its default.</summary>
    private async Task<AffiliateProgramSettingsDto> LoadSettingsAsync(CancellationToken ct)
    {
        // Only keys with the "affiliate." prefix are loaded. ToDictionaryAsync throws if the same
        // key appears twice.
        var settings = await _db.PlatformSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith("affiliate."))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // Settings that are missing or fail to parse fall back to Defaults one by one, so a single
        // bad value does not reset the others.
        return new AffiliateProgramSettingsDto(
            ReadBool(settings, AffiliateSettingKeys.Enabled, Defaults.Enabled),
            ReadDec(settings, AffiliateSettingKeys.CommissionPercent, Defaults.CommissionPercent),
            ReadBool(settings, AffiliateSettingKeys.Recurring, Defaults.RecurringCommission),
            ReadDec(settings, AffiliateSettingKeys.RecurringPercent, Defaults.RecurringCommissionPercent),
            ReadDec(settings, AffiliateSettingKeys.DiscountPercent, Defaults.DiscountPercent),
            // Stored as the enum's number; a null value means "any cycle".
            ReadInt(settings, AffiliateSettingKeys.DiscountCycle) is { } cycle ? (BillingCycle)cycle : Defaults.DiscountCycle,
            ReadDec(settings, AffiliateSettingKeys.MinPayoutAmount, Defaults.MinPayoutAmount),
            ReadInt(settings, AffiliateSettingKeys.HoldDays) ?? Defaults.HoldDays,
            ReadInt(settings, AffiliateSettingKeys.CookieDays) ?? Defaults.CookieDays,
            ReadBool(settings, AffiliateSettingKeys.AutoApprove, Defaults.AutoApprove));
    }

    /// <summary>
    /// Covers a missing key, a null value and text that is not a boolean; bool.TryParse accepts
    /// "true" or "False" in any case.
    /// </summary>
    private static bool ReadBool(Dictionary<string, string?> s, string key, bool fallback) =>
        s.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;

    /// <summary>
    /// Invariant culture makes "12.5" parse the same on any server locale, and NumberStyles.Number
    /// permits a sign and thousands separators, so "1,000.50" reads as 1000.50.
    /// </summary>
    private static decimal ReadDec(Dictionary<string, string?> s, string key, decimal fallback) =>
        s.TryGetValue(key, out var v) && decimal.TryParse(v, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback;

    /// <summary>
    /// Returns null rather than a fallback so that each caller picks its own default; a stored "0"
    /// stays 0 and does not fall back.
    /// </summary>
    private static int? ReadInt(Dictionary<string, string?> s, string key) =>
        s.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : null;
}
