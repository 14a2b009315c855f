/*
 * Keeps the affiliate programme terms as key/value platform-setting rows, cached under a single
 * key, and handles a signed-in member's membership, referral codes, referral and commission lists,
 * and withdrawal requests. Referral codes are coupons carrying the affiliate's id, so any code
 * check searches the whole coupon table. Helpers such as SetAsync only stage changes on the shared
 * DbContext, and each public operation commits them with one save. Member operations look the
 * affiliate up by user id, except GetMeAsync, which can also claim an email-only record for the
 * account. A payout request validates against the computed balance, then saves through a guard
 * that handles a concurrent balance change.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The affiliate programme: members who earn commission on the sign-ups they
/// bring in. The programme reuses the coupon engine - each affiliate's code is a
/// <see cref="Coupon"/> stamped with the affiliate, so a sign-up redeems a code
/// exactly as a discount would, and the commission engine only has to pay out the
/// codes it knows belong to somebody.
/// </summary>
public sealed partial class AffiliateService : IAffiliateService
{
	private readonly AppDbContext _db;
	private readonly ICacheService _cache;
	private readonly ILogger<AffiliateService> _log;

	/// <summary>
	/// Shared by the cached read in GetSettingsAsync and the eviction in UpdateSettingsAsync, so
	/// both must use the same key.
	/// </summary>
	private const string SettingsCacheKey = "affiliate:settings";
	public const int LicenceRefundDays = 30;

	public AffiliateService(AppDbContext db, ICacheService cache, ILogger<AffiliateService> log)
	{
		_db = db;
		_cache = cache;
		_log = log;
	}

	// ---------------------------------------------------------------
	// Programme terms

	public Task<AffiliateProgramSettingsDto> GetSettingsAsync(CancellationToken ct)
		=> _cache.GetOrSetAsync<AffiliateProgramSettingsDto>(SettingsCacheKey, SettingsTtl, LoadSettingsAsync, ct);

	/// <summary>
	/// Out-of-range terms are pulled into range rather than rejected, and the cleaned copy is what
	/// gets stored and returned. For example, HoldDays 200 becomes 180, CookieDays 0 becomes 1, and
	/// a MinPayoutAmount of -5 becomes 0. MinPayoutAmount has no upper bound.
	/// </summary>
	public async Task<AffiliateProgramSettingsDto> UpdateSettingsAsync(
		AffiliateProgramSettingsDto input, CancellationToken ct)
	{
		var clean = input with
		{
			CommissionPercent = Clamp(input.CommissionPercent, 0, 100),
			RecurringCommissionPercent = Clamp(input.RecurringCommissionPercent, 0, 100),
			DiscountPercent = Clamp(input.DiscountPercent, 0, 100),
			MinPayoutAmount = input.MinPayoutAmount < 0 ? 0 : input.MinPayoutAmount,
			HoldDays = Math.Clamp(input.HoldDays, 0, 180),
			CookieDays = Math.Clamp(input.CookieDays, 1, 365),
		};

		// Every key is written on each update, even when unchanged, and none is committed until
		// the single save below, so the terms are stored together.
		await SetAsync("affiliate.enabled", clean.Enabled.ToString(), ct);
		await SetAsync("affiliate.commission_percent", Str(clean.CommissionPercent), ct);
		await SetAsync("affiliate.recurring", clean.RecurringCommission.ToString(), ct);
		await SetAsync("affiliate.recurring_commission_percent", Str(clean.RecurringCommissionPercent), ct);
		await SetAsync("affiliate.discount_percent", Str(clean.DiscountPercent), ct);
		// With no cycle the row's Value becomes null. Otherwise the enum is stored as its integer
		// value.
		await SetAsync("affiliate.discount_cycle", clean.DiscountCycle is { } cycle ? ((int)cycle).ToString() : null, ct);
		await SetAsync("affiliate.min_payout", Str(clean.MinPayoutAmount), ct);
		await SetAsync("affiliate.hold_days", clean.HoldDays.ToString(), ct);
		await SetAsync("affiliate.cookie_days", clean.CookieDays.ToString(), ct);
		await SetAsync("affiliate.auto_approve", clean.AutoApprove.ToString(), ct);

		await _db.SaveChangesAsync(ct);
		// Eviction comes after the save, so the next GetSettingsAsync reloads the committed rows.
		await _cache.RemoveAsync(SettingsCacheKey, ct);
		return clean;
	}

	/// <summary>
	/// Upserts one setting by key with one query per call, but does not save. The caller must call
	/// SaveChangesAsync.
	/// </summary>
	private async Task SetAsync(string key, string? value, CancellationToken ct)
	{
		var row = await _db.PlatformSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
		if (row is null)
			_db.PlatformSettings.Add(new PlatformSetting { Key = key, Value = value });
		else
			row.Value = value;
	}

	// ---------------------------------------------------------------
	// The signed-in member

	public async Task<AffiliateMeDto> GetMeAsync(Guid userId, string? fallbackEmail, string? fallbackName, CancellationToken ct)
	{
		var terms = await GetSettingsAsync(ct);
		var affiliate = await FindForUserAsync(userId, fallbackEmail, ct);

		// A non-member still gets the programme terms, with null member, balance and stats and no
		// codes.
		if (affiliate is null)
			return new AffiliateMeDto(null, terms, null, null, Array.Empty<AffiliateCodeDto>());

		var balance = await GetBalanceAsync(affiliate, terms, ct);
		var stats = await GetStatsAsync(affiliate.Id, ct);
		var codes = await ListCodesAsync(affiliate.Id, ct);

		// The first code returned by ListCodesAsync is the one shown as the member's code.
		return new AffiliateMeDto(
			Map(affiliate, codes.FirstOrDefault()?.Code),
			terms, balance, stats, codes);
	}

	/// <summary>
	/// Find the affiliate behind an account. If none is, but there is an affiliate
	/// already recorded against this email address (an admin adding a partner by
	/// email, or adding them before they had an account), the two are joined up -
	/// so nobody ever has to be "added" twice.
	/// </summary>
	private async Task<Affiliate?> FindForUserAsync(Guid userId, string? email, CancellationToken ct)
	{
		// A link by user id always wins. The email claim is tried only when no affiliate already
		// belongs to this account.
		var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);
		if (affiliate is not null) return affiliate;
		if (string.IsNullOrWhiteSpace(email)) return null;

		// The match ignores case and surrounding spaces: the input is trimmed and lowered, and the
		// stored email is lowered in the query.
		var normalized = email.Trim().ToLowerInvariant();
		var unclaimed = await _db.Affiliates.FirstOrDefaultAsync(
			a => a.UserId == null && a.Email != null && a.Email.ToLower() == normalized, ct);
		if (unclaimed is null) return null;

		// Saved straight away, so even a read through GetMeAsync permanently links the email-only
		// affiliate to this user.
		unclaimed.UserId = userId;
		await _db.SaveChangesAsync(ct);
		return unclaimed;
	}

	public async Task<Result<AffiliateDto>> JoinAsync(Guid userId, JoinAffiliateInput input, CancellationToken ct)
	{
		var terms = await GetSettingsAsync(ct);
		if (!terms.Enabled)
			return Error.Forbidden("The affiliate programme is not open right now.");

		if (string.IsNullOrWhiteSpace(input.Name))
			return Error.Validation("Your name is required.");

		// Already in? Hand back what they have rather than minting a second persona.
		var existing = await FindForUserAsync(userId, null, ct);
		if (existing is not null)
			return Result.Success(Map(existing, await PrimaryCodeAsync(existing.Id, ct)));

		// The referral code lands on every sign-up they bring in: it has to be
		// somewhere they can put it, so it cannot just wait for the first use.
		var chosen = Normalize(input.DesiredCode);
		// An empty code after Normalize means none was chosen, and UniqueCodeAsync makes one from
		// the name below. A chosen code is checked against every coupon, not just affiliate codes.
		if (chosen.Length > 0)
		{
			var codeProblem = ValidateCodeShape(chosen);
			if (codeProblem is not null) return codeProblem.Value;
			if (await _db.Coupons.AnyAsync(c => c.Code == chosen, ct))
				return Error.Conflict($"The code '{chosen}' is already taken. Try another.");
		}

		// The commission percent and recurring flag are copied from the terms at join time. The
		// recurring percent is left null. Status is Approved with a timestamp only when the terms
		// auto-approve, otherwise Pending.
		var affiliate = new Affiliate
		{
			UserId = userId,
			Name = input.Name.Trim(),
			Email = input.Email?.Trim(),
			Phone = input.Phone?.Trim(),
			CommissionPercent = terms.CommissionPercent,
			RecurringCommissionPercent = null,   // follow the programme as it stands
			RecurringCommission = terms.RecurringCommission,
			PayoutMethod = input.PayoutMethod,
			PayoutAccountNumber = input.PayoutAccountNumber?.Trim(),
			PayoutAccountName = input.PayoutAccountName?.Trim(),
			PayoutBankName = input.PayoutBankName?.Trim(),
			Status = terms.AutoApprove ? AffiliateStatus.Approved : AffiliateStatus.Pending,
			ApprovedAtUtc = terms.AutoApprove ? DateTimeOffset.UtcNow : null,
		};
		// The affiliate is added before the coupon is built from it, and the one save below
		// inserts both together.
		_db.Affiliates.Add(affiliate);

		var code = chosen.Length > 0 ? chosen : await UniqueCodeAsync(affiliate.Name, ct);
		_db.Coupons.Add(BuildAffiliateCoupon(affiliate, code, null, terms));

		await _db.SaveChangesAsync(ct);
		return Result.Success(Map(affiliate, code));
	}

	public async Task<Result<AffiliateDto>> UpdatePayoutAccountAsync(Guid userId,
		UpdatePayoutAccountInput input, CancellationToken ct)
	{
		var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);
		if (affiliate is null)
			return Error.NotFound("You have not joined the affiliate programme yet.");

		// Validation runs before any field is set, so a rejected input leaves the tracked
		// affiliate unchanged. The bank name is not validated.
		var problem = ValidatePayoutAccount(input.PayoutMethod, input.PayoutAccountNumber, input.PayoutAccountName);
		if (problem is not null) return problem.Value;

		affiliate.PayoutMethod = input.PayoutMethod;
		affiliate.PayoutAccountNumber = input.PayoutAccountNumber?.Trim();
		affiliate.PayoutAccountName = input.PayoutAccountName?.Trim();
		affiliate.PayoutBankName = input.PayoutBankName?.Trim();

		await _db.SaveChangesAsync(ct);
		return Result.Success(Map(affiliate, await PrimaryCodeAsync(affiliate.Id, ct)));
	}

	/// <summary>
	/// A member's own referral codes: the one every affiliate starts with, plus
	/// any campaign or audience codes they have made themselves. Each is an
	/// ordinary coupon stamped with them - so commission and tracking follow
	/// whichever code brought the sign-up in.
	/// </summary>
	public async Task<Result<AffiliateCodeDto>> CreateMyCodeAsync(Guid userId,
		UpsertAffiliateCodeInput input, CancellationToken ct)
	{
		var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);
		if (affiliate is null)
			return Error.NotFound("You have not joined the affiliate programme yet.");
		// A Pending or otherwise non-approved member cannot create codes, although JoinAsync gave
		// them one at sign-up.
		if (affiliate.Status != AffiliateStatus.Approved)
			return Error.Forbidden("Your affiliate account is not active yet.");

		return await CreateCodeAsync(affiliate.Id, input, ct);
	}

	/// <summary>Whether a referral code is free - reserved or in use - to claim.</summary>
	public async Task<AffiliateCodeAvailabilityDto> CheckCodeAsync(string code, CancellationToken ct)
	{
		// Checks run in order: empty, then shape, then a database lookup across all coupons. A
		// true result reserves nothing, and JoinAsync checks again when the code is claimed.
		var normalized = Normalize(code);
		if (normalized.Length == 0)
			return new AffiliateCodeAvailabilityDto(normalized, false, "Choose a referral code.");

		var shapeProblem = ValidateCodeShape(normalized);
		if (shapeProblem is not null)
			return new AffiliateCodeAvailabilityDto(normalized, false, shapeProblem.Value.Message);

		var taken = await _db.Coupons.AnyAsync(c => c.Code == normalized, ct);
		return taken
			? new AffiliateCodeAvailabilityDto(normalized, false, $"The code '{normalized}' is already taken. Try another.")
			: new AffiliateCodeAvailabilityDto(normalized, true, null);
	}

	/// <summary>
	/// Edit one of the member's own codes. Only their own coupons are addressable,
	/// so the ids in the URL cannot reach anybody else's discount.
	/// </summary>
	public async Task<Result<AffiliateCodeDto>> UpdateMyCodeAsync(Guid userId, Guid couponId,
		UpsertAffiliateCodeInput input, CancellationToken ct)
	{
		// No tracking, because only the affiliate's Id is needed here.
		var affiliate = await _db.Affiliates.AsNoTracking().FirstOrDefaultAsync(a => a.UserId == userId, ct);
		if (affiliate is null)
			return Error.NotFound("You have not joined the affiliate programme yet.");

		// Filtering on both the coupon id and this affiliate's id makes another member's coupon
		// look exactly like a missing one.
		var coupon = await _db.Coupons.FirstOrDefaultAsync(c => c.Id == couponId && c.AffiliateId == affiliate.Id, ct);
		if (coupon is null)
			return Error.NotFound("Referral code not found.");

		var code = Normalize(input.Code);
		var problem = ValidateCodeShape(code);
		if (problem is not null) return problem.Value;

		// The uniqueness check is skipped when the code is unchanged. Otherwise the coupon would
		// conflict with itself.
		if (coupon.Code != code && await _db.Coupons.AnyAsync(c => c.Code == code, ct))
			return Error.Conflict($"The code '{code}' is already taken. Try another.");

		coupon.Code = code;
		// Every editable field is overwritten from the input, so a missing Description or
		// ValidUntilUtc clears the stored value.
		coupon.Description = input.Description?.Trim();
		coupon.AppliesToCycle = input.AppliesToCycle;
		coupon.ValidUntilUtc = input.ValidUntilUtc;
		coupon.IsActive = input.IsActive;
		await _db.SaveChangesAsync(ct);

		// The usage count is read after the save, for the returned code.
		var used = await RedeemedCountAsync(coupon.Id, ct);
		return Result.Success(MapCode(coupon, used));
	}

	public async Task<PagedResult<AffiliateReferralDto>> ListMyReferralsAsync(Guid userId, PageRequest page, CancellationToken ct)
	{
		// A user who never joined gets an empty page rather than an error.
		var affiliateId = await AffiliateIdForUserAsync(userId, ct);
		return affiliateId is null
			? Empty<AffiliateReferralDto>(page)
			: await ListReferralsAsync(affiliateId, page, ct);
	}

	public async Task<PagedResult<AffiliateCommissionDto>> ListMyCommissionsAsync(Guid userId, PageRequest page, CancellationToken ct)
	{
		var affiliateId = await AffiliateIdForUserAsync(userId, ct);
		return affiliateId is null
			? Empty<AffiliateCommissionDto>(page)
			: await ListCommissionsAsync(affiliateId, page, ct);
	}

	public async Task<IReadOnlyList<AffiliatePayoutDto>> ListMyPayoutsAsync(Guid userId, CancellationToken ct)
	{
		var affiliateId = await AffiliateIdForUserAsync(userId, ct);
		if (affiliateId is null) return Array.Empty<AffiliatePayoutDto>();

		// Only the first page of 100 payouts is returned.
		return (await ListPayoutsAsync(affiliateId, null, new PageRequest(1, 100), ct, false)).Items;
	}

	/// <summary>
	/// Withdraw from the member's confirmed balance.
	/// </summary>
	public async Task<Result<AffiliatePayoutDto>> RequestPayoutAsync(Guid userId, RequestPayoutInput input, CancellationToken ct)
	{
		var affiliate = await _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);
		if (affiliate is null)
			return Error.NotFound("You have not joined the affiliate programme yet.");
		if (affiliate.Status != AffiliateStatus.Approved)
			return Error.Forbidden("Your affiliate account is not active yet.");

		var accountProblem = ValidatePayoutAccount(
			affiliate.PayoutMethod, affiliate.PayoutAccountNumber, affiliate.PayoutAccountName);
		// The check uses the account stored on the affiliate, not anything in the request, so the
		// member must save an account first.
		if (accountProblem is not null)
			return Error.Validation("Add the account you want to be paid into before requesting a withdrawal.");

		var terms = await GetSettingsAsync(ct);
		var balance = await GetBalanceAsync(affiliate, terms, ct);

		// Rounding happens before every check. For example, 10.005 becomes 10.00 under
		// decimal.Round's default to-even rule. The checks then run in order: amount must be
		// positive, within Available, then at least the minimum. With Available 40 and minimum 50,
		// any amount above 40 fails on the balance message first.
		var amount = decimal.Round(input.Amount, 2);
		if (amount <= 0)
			return Error.Validation("Enter how much you want to withdraw.");
		if (amount > balance.Available)
			return Error.Validation($"You can withdraw up to {balance.Available:0.##} {balance.CurrencyCode} right now.");
		if (amount < balance.MinPayoutAmount)
			return Error.Validation($"The minimum withdrawal is {balance.MinPayoutAmount:0.##} {balance.CurrencyCode}.");

		// The account details are copied onto the payout, so later edits to the member's account
		// do not change a request already made.
		var payout = new AffiliatePayout
		{
			AffiliateId = affiliate.Id,
			Amount = amount,
			CurrencyCode = balance.CurrencyCode,
			Method = affiliate.PayoutMethod,
			AccountNumber = affiliate.PayoutAccountNumber,
			AccountName = affiliate.PayoutAccountName,
			BankName = affiliate.PayoutBankName,
			Status = PayoutStatus.Requested,
			RequestedAtUtc = DateTimeOffset.UtcNow,
			Note = input.Note?.Trim(),
		};
		_db.AffiliatePayouts.Add(payout);
		TouchForBalanceChange(affiliate);

		// SaveGuardedAsync receives the success result as a callback, plus the message to return
		// if the balance changed while the request was being made.
		return await SaveGuardedAsync(
			() => Result.Success(MapPayout(payout, affiliate.Name)),
			"Your balance changed while this request was being made. Please check it and try again.", ct);
	}
}
