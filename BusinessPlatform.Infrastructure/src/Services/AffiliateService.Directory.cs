using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <inheritdoc cref="IAffiliateService" />
/// <summary>
/// The partners themselves and what they've earned — the directory, a partner's own coupon codes and
/// their payouts.
///
/// A partner's balance is not kept on the partner: it is worked out from what they have earned less what
/// has already been withdrawn.
/// </summary>
public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>
    /// Records that an affiliate has been paid.
    ///
    /// The figure is checked against what is <b>outstanding</b> — lifetime earned less everything already
    /// withdrawn — and the save is guarded by touching the partner row, so two payouts recorded at the same
    /// time cannot both spend the same balance.
    /// </summary>
    public async Task<Result<AffiliatePayoutDto>> CreatePayoutForAsync(
        Guid affiliateId, RequestPayoutInput input, Guid operatorUserId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;

        var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.Id == affiliateId, ct);
        if (affiliate is null)
            return Error.NotFound("Partner not found.");

        // Only the validator's verdict matters here; its own message is replaced with one telling
        // the operator what to do.
        var payoutProblem = ValidatePayoutAccount(
            affiliate.PayoutMethod, affiliate.PayoutAccountNumber, affiliate.PayoutAccountName);

        if (payoutProblem is not null)
            return Error.Validation("Set the partner's payout account before recording a withdrawal.");

        var terms   = await GetSettingsAsync(ct);
        var balance = await GetBalanceAsync(affiliate, terms, ct);

        // Rounded to cents before any check, so an input such as 0.004 becomes 0 and is rejected
        // as no amount.
        var amount = decimal.Round(input.Amount, 2);
        if (amount <= 0)
            return Error.Validation("Enter the amount being paid.");

        // Outstanding uses lifetime earned, not matured, so a payout may include commission that
        // has not yet matured; e.g. lifetime 120.00 and withdrawn 80.00 leave 40.00 payable.
        var outstanding = decimal.Round(balance.Lifetime - balance.Withdrawn, 2);
        if (outstanding <= 0)
            return Error.Validation(
                $"This partner has nothing outstanding — all {balance.Lifetime:0.##} {balance.CurrencyCode} earned has been paid or claimed.");

        // The amount on screen may have been read before a later change to the balance, so it is
        // checked again here rather than trusted.
        if (amount > outstanding)
            return Error.Validation(
                $"This partner is owed {outstanding:0.##} {balance.CurrencyCode} in total.");

        // Marking paid at once stamps processed time, operator and transaction id together; a
        // pending payout leaves all three empty.
        var payout = new AffiliatePayout
        {
            AffiliateId    = affiliate.Id,

            Amount         = amount,
            CurrencyCode   = balance.CurrencyCode,

            // Copied rather than linked, so the record keeps the account the money went to even if the
            // partner's payout details change later.
            Method         = affiliate.PayoutMethod,
            AccountNumber  = affiliate.PayoutAccountNumber,
            AccountName    = affiliate.PayoutAccountName,
            BankName       = affiliate.PayoutBankName,

            Status         = input.MarkPaid ? PayoutStatus.Paid : PayoutStatus.Requested,
            RequestedAtUtc = now,
            ProcessedAtUtc = input.MarkPaid ? now : null,
            ProcessedByUserId = input.MarkPaid ? operatorUserId : null,

            TrxId          = input.MarkPaid ? input.TrxId?.Trim() : null,
            Note           = input.Note?.Trim(),
        };

        _db.AffiliatePayouts.Add(payout);
        // Touching the partner row makes a concurrent payout for the same partner conflict on save
        // instead of both spending the same outstanding figure.
        TouchForBalanceChange(affiliate);

        // The success result is built only after the guarded save goes through; on a conflict the
        // given message is returned and nothing is recorded.
        return await SaveGuardedAsync(
            () => Result.Success(MapPayout(payout, affiliate.Name)),
            "This partner's balance changed while the withdrawal was being recorded. Check it and try again.",
            ct);
    }

    public async Task<PagedResult<AffiliateSummaryDto>> ListAsync(
        AffiliateFilter filter, PageRequest page, CancellationToken ct)
    {
        var query = _db.Affiliates.AsNoTracking().AsQueryable();

        if (filter.Status is { } status) query = query.Where(a => a.Status == status);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var term = $"%{filter.Search.Trim()}%";
            query = query.Where(a =>
                EF.Functions.ILike(a.Name, term) ||
                (a.Email != null && EF.Functions.ILike(a.Email, term)) ||
                (a.Phone != null && EF.Functions.ILike(a.Phone, term)));
        }

        // The count runs on the filtered query before paging, so the total covers every match, not
        // just this page.
        var total = await query.CountAsync(ct);
        var rows  = await query.OrderByDescending(a => a.CreatedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);

        // An empty page returns early, so the totals and code lookups never run with no ids.
        if (rows.Count == 0) return Empty<AffiliateSummaryDto>(page);

        var ids     = rows.Select(a => a.Id).ToList();
        // Totals and primary codes are fetched for the whole page in one call each, not per
        // partner.
        var totals  = await LoadTotalsAsync(ids, ct);
        var codes   = await PrimaryCodesAsync(ids, ct);

        return new PagedResult<AffiliateSummaryDto>(
            rows.Select(a =>
            {
                // A partner with no totals entry gets the default record, so every figure reads as
                // zero.
                var t = totals.GetValueOrDefault(a.Id);
                return new AffiliateSummaryDto(
                    Map(a, codes.GetValueOrDefault(a.Id)),
                    t.Referrals,
                    t.Converted,
                    Math.Round(t.Lifetime, 2),
                    // Clamped — after a refund has reversed commission that was already paid, the raw
                    // figure would read negative.
                    Math.Round(Math.Max(0, t.Matured - t.Withdrawn), 2),
                    Math.Round(t.Lifetime - t.Matured, 2),
                    Math.Round(t.Paid, 2),
                    t.Clicks,
                    Math.Round(t.Withdrawn, 2));
            }).ToList(),
            total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<AffiliateSummaryDto?> GetAsync(Guid id, CancellationToken ct)
    {
        var affiliate = await _db.Affiliates.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
        if (affiliate is null) return null;

        // Uses the same totals loader as the list, so one partner's figures match their row in the
        // directory.
        var totals = (await LoadTotalsAsync(new[] { id }, ct)).GetValueOrDefault(id);
        var code   = await PrimaryCodeAsync(id, ct);

        return new AffiliateSummaryDto(
            Map(affiliate, code),
            totals.Referrals,
            totals.Converted,
            Math.Round(totals.Lifetime, 2),
            Math.Round(Math.Max(0, totals.Matured - totals.Withdrawn), 2),
            Math.Round(totals.Lifetime - totals.Matured, 2),
            Math.Round(totals.Paid, 2),
            totals.Clicks,
            Math.Round(totals.Withdrawn, 2));
    }

    public async Task<Result<AffiliateDto>> CreateAsync(UpsertAffiliateInput input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Partner name is required.");

        var terms = await GetSettingsAsync(ct);
        var email = input.Email?.Trim();

        // Case-insensitive, so the same address typed with different capitals is not registered twice.
        if (!string.IsNullOrWhiteSpace(email))
        {
            var lower = email.ToLowerInvariant();
            // The stored email is lowered in the query as well, so matching does not rely on how
            // existing addresses were capitalised.
            if (await _db.Affiliates.AnyAsync(a => a.Email != null && a.Email.ToLower() == lower, ct))
                return Error.Conflict("A partner with this email already exists.");
        }

        var affiliate = new Affiliate
        {
            Name   = input.Name.Trim(),
            Email  = email,
            Phone  = input.Phone?.Trim(),
            Note   = input.Note?.Trim(),
            Status = input.Status ?? AffiliateStatus.Approved,
        };

        // Terms go on the partner before the coupon is built, so the first code carries them.
        ApplyTerms(affiliate, input, terms);

        if (affiliate.Status == AffiliateStatus.Approved)
            affiliate.ApprovedAtUtc = DateTimeOffset.UtcNow;

        _db.Affiliates.Add(affiliate);

        // Every partner gets one code of their own, made unique from the requested code or, failing
        // that, from their name.
        var code = await UniqueCodeAsync(string.IsNullOrWhiteSpace(input.Code) ? affiliate.Name : input.Code, ct);
        _db.Coupons.Add(BuildAffiliateCoupon(affiliate, code, null, terms));
        await _db.SaveChangesAsync(ct);

        return Result.Success(Map(affiliate, code));
    }

    public async Task<Result<AffiliateDto>> UpdateAsync(
        Guid id, UpsertAffiliateInput input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Partner name is required.");

        var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (affiliate is null) return Error.NotFound("Partner not found.");

        var email = input.Email?.Trim();
        if (!string.IsNullOrWhiteSpace(email))
        {
            var lower = email.ToLowerInvariant();
            // The partner's own id is excluded so saving without changing the email is not a
            // conflict.
            if (await _db.Affiliates.AnyAsync(a => a.Id != id && a.Email != null && a.Email.ToLower() == lower, ct))
                return Error.Conflict("Another partner already uses this email.");
        }

        affiliate.Name  = input.Name.Trim();
        affiliate.Email = email;
        affiliate.Phone = input.Phone?.Trim();
        affiliate.Note  = input.Note?.Trim();

        var terms = await GetSettingsAsync(ct);
        ApplyTerms(affiliate, input, terms);

        // Approving stamps the time the first time only, so a partner who is paused and then reinstated
        // still shows when they joined.
        var statusChanged = false;
        if (input.Status is { } status && status != affiliate.Status)
        {
            affiliate.Status = status;
            statusChanged = true;
            // A partner never approved before gets the current time; leaving approval keeps the
            // earlier time unchanged.
            affiliate.ApprovedAtUtc = status == AffiliateStatus.Approved
                ? affiliate.ApprovedAtUtc ?? DateTimeOffset.UtcNow
                : affiliate.ApprovedAtUtc;
        }

        await _db.SaveChangesAsync(ct);
        // A status change switches the partner's codes the same way as the status call does.
        if (statusChanged)
        {
            var live = affiliate.Status == AffiliateStatus.Approved;
            await _db.Coupons
                .Where(c => c.AffiliateId == id && c.IsActive != live)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.IsActive, live), ct);
        }
        // The code shown is re-read after saving rather than taken from the input, since this
        // update never changes codes.
        var liveCode = await PrimaryCodeAsync(id, ct);
        return Result.Success(Map(affiliate, liveCode));
    }

    public async Task<Result<AffiliateDto>> SetStatusAsync(
        Guid id, AffiliateStatusInput input, Guid reviewerUserId, CancellationToken ct)
    {
        var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (affiliate is null) return Error.NotFound("Partner not found.");

        affiliate.Status = input.Status;
        // The reason is overwritten on every status change, including with null when none is
        // given.
        affiliate.StatusReason = input.Reason?.Trim();

        if (input.Status == AffiliateStatus.Approved)
        {
            // First-joined time is kept across a pause/reinstate cycle, so a returning partner is not
            // shown as having just arrived.
            affiliate.ApprovedAtUtc  = affiliate.ApprovedAtUtc ?? DateTimeOffset.UtcNow;
            affiliate.ApprovedByUserId = reviewerUserId;
        }

        // The partner's status is saved before the codes are switched; ExecuteUpdateAsync runs
        // straight against the database, so the two writes are separate.
        await _db.SaveChangesAsync(ct);

        // Their codes go dead with them — otherwise a rejected affiliate's link still earns commission.
        // Only the codes whose state actually changes are touched.
        var live = input.Status == AffiliateStatus.Approved;
        await _db.Coupons
            .Where(c => c.AffiliateId == id && c.IsActive != live)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.IsActive, live), ct);

        var liveCode = await PrimaryCodeAsync(id, ct);
        return Result.Success(Map(affiliate, liveCode));
    }

    /// <summary>
    /// Adds another code to a partner, built the same way as the one created with the partner and
    /// carrying the programme's current terms.
    /// </summary>
    public async Task<Result<AffiliateCodeDto>> CreateCodeAsync(
        Guid affiliateId, UpsertAffiliateCodeInput input, CancellationToken ct)
    {
        var affiliate = await _db.Affiliates.AsNoTracking().FirstOrDefaultAsync(a => a.Id == affiliateId, ct);
        if (affiliate is null)
            return Error.NotFound("Partner not found.");

        var code = Normalize(input.Code);

        var shapeProblem = ValidateCodeShape(code);
        // The code is normalised first, so the shape check and the taken check both see the stored
        // form.
        if (shapeProblem is not null) return shapeProblem.Value;

        // Uniqueness is checked across all coupons, campaign ones included, since a partner code
        // shares their code space.
        if (await _db.Coupons.AnyAsync(c => c.Code == code, ct))
            return Error.Conflict($"The code '{code}' is already taken. Try another.");

        var terms  = await GetSettingsAsync(ct);
        var coupon = BuildAffiliateCoupon(affiliate, code, input, terms);
        _db.Coupons.Add(coupon);
        await _db.SaveChangesAsync(ct);

        // A new code has had no uses, so usage is passed as 0 instead of being queried.
        return Result.Success(MapCode(coupon, 0));
    }

    public async Task<Result> DeleteCodeAsync(Guid couponId, CancellationToken ct)
    {
        var coupon = await _db.Coupons.FirstOrDefaultAsync(c => c.Id == couponId, ct);
        if (coupon is null)
            return Result.Failure(Error.NotFound("Referral code not found."));

        // Coupons with no partner are campaign coupons and are never deleted through this path.
        if (coupon.AffiliateId is null)
            return Result.Failure(Error.Validation(
                "That is a campaign coupon, not a partner's referral code. Manage it from Coupons."));

        // A used coupon's redemptions are the source of the partner's earnings; deleting the coupon would
        // orphan those subscriptions and lose the money trail. Pausing is the safe alternative.
        var usage = await CodeUsageAsync(couponId, ct);
        if (usage > 0)
            return Result.Failure(Error.Conflict(
                $"'{coupon.Code}' has been used {usage} time(s), so it can't be deleted without breaking "
                + "the earnings it explains. Pause it instead — that stops anyone new using it."));

        // Only reached when the code has no uses, so no redemption points at it.
        _db.Coupons.Remove(coupon);
        await _db.SaveChangesAsync(ct);

        _log.LogInformation("Deleted unused affiliate code {Code} ({CouponId})",
            coupon.Code, couponId);
        return Result.Success();
    }
}
