/*
 * Runs the affiliate program on the app's own database context: program settings kept as key/value
 * PlatformSetting rows, the owner's coupons, referral attribution, click tracking with a daily
 * rollup, and read-only stats, customer, commission and leader-board views. Most coupon paths
 * first load the user's newest subscription by CreatedAtUtc, turn its product into a FundingInfo,
 * and pass that to GetEffectiveProgramAsync. That method merges per-user constraints,
 * per-subscription terms and settings into the EffectiveProgram the coupon rules check against.
 * Changes that alter shareable codes are saved before autoCoupons.NotifyChanged is called.
 * Attribution and click counting take PostgreSQL table locks before their read-then-insert steps.
 */
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Affiliate program + engine-native coupon ledger: reads/writes only our own
/// coupons / referrals / commissions / payouts / clicks tables — never an external payment API,
/// so the read paths are unaffected by any payment/delivery outage.
/// </summary>
public sealed partial class AffiliateService(AppDbContext db, IGeoIpResolver geoIp, IAutoCouponApplier autoCoupons) : IAffiliateService
{
    // ─────────────────────────── Program settings (PlatformSetting-backed) ───────────────────────────

    private const string KeyEnabled = "affiliate.enabled";
    /// <summary>
    /// Each key names one PlatformSetting row whose Value is a string. SaveSettingsAsync writes
    /// numbers in invariant culture and booleans via bool.ToString, and GetSettingsAsync parses
    /// them back, so a missing row reads as its display default.
    /// </summary>
    private const string KeyPercent = "affiliate.commission.percent";
    private const string KeyCookieDays = "affiliate.cookie.days";
    private const string KeyMaturityDays = "affiliate.commission.maturity.days";
    private const string KeyMinPayout = "affiliate.payout.min";
    private const string KeyTerms = "affiliate.program.terms";
    private const string KeyTermsPublic = "affiliate.program.terms.public.enabled";
    private const string KeyPayoutInstructions = "affiliate.payout.instructions";

    /// <summary>
    /// Loads only the eight program keys in one query and builds the DTO with a parse-or-fallback
    /// helper per type. Blank payout instructions fall back to
    /// PaymentProcessor.ManualDefaultInstructions, and missing terms become an empty string.
    /// </summary>
    public async Task<AffiliateProgramSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        string[] keys = [KeyEnabled, KeyPercent, KeyCookieDays, KeyMaturityDays, KeyMinPayout, KeyTerms, KeyTermsPublic, KeyPayoutInstructions];
        // The Key→Value dictionary is built with ToDictionaryAsync, which throws on duplicate
        // keys, so each key is expected to have at most one row.
        var rows = await db.PlatformSettings.AsNoTracking()
            .Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // NumberStyles.Any with the invariant culture accepts forms like "1,000.5" (read as
        // 1000.5). A missing row or unparsable text such as "ten" returns the fallback.
        decimal Dec(string k, decimal fb) => rows.TryGetValue(k, out var v) && decimal.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fb;
        // Int and Bool fall back the same way. bool.TryParse accepts "True" or "false" in any
        // casing, which matches what bool.ToString writes in SaveSettingsAsync.
        int Int(string k, int fb) => rows.TryGetValue(k, out var v) && int.TryParse(v, out var i) ? i : fb;
        bool Bool(string k, bool fb) => rows.TryGetValue(k, out var v) && bool.TryParse(v, out var b) ? b : fb;

        // Settings UI requires Enabled (and the other toggles) to be visibly ON, even on a fresh /
        // reset database where none of these rows have been saved yet. The runtime guard stays via
        // the resolver fallback (Enabled = false) — this only changes display defaults.
        return new AffiliateProgramSettingsDto(
            Bool(KeyEnabled, true),
            Dec(KeyPercent, 10m),
            Int(KeyCookieDays, 30),
            Int(KeyMaturityDays, 30),
            Dec(KeyMinPayout, 50m),
            rows.TryGetValue(KeyTerms, out var t) ? t : "",
            Bool(KeyTermsPublic, true),
            rows.TryGetValue(KeyPayoutInstructions, out var pi) && !string.IsNullOrWhiteSpace(pi) ? pi : PaymentProcessor.ManualDefaultInstructions);
    }

    /// <summary>
    /// Upserts every key, commits them all in one SaveChangesAsync, then re-reads through
    /// GetSettingsAsync, so the caller sees the values as parsed and defaulted rather than as sent.
    /// </summary>
    public async Task<AffiliateProgramSettingsDto> SaveSettingsAsync(SaveAffiliateSettingsRequest request, CancellationToken ct)
    {
        // Looks the row up by key with tracking. A new row is only Added to the context and is
        // written at the single SaveChangesAsync below, so a failure there persists none of the
        // keys.
        async Task Upsert(string key, string value)
        {
            var row = await db.PlatformSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
            if (row is null) db.PlatformSettings.Add(new PlatformSetting { Key = key, Value = value });
            else row.Value = value;
        }

        // bool.ToString yields "True"/"False", which Bool in GetSettingsAsync parses back.
        await Upsert(KeyEnabled, request.Enabled.ToString());
        await Upsert(KeyPercent, request.CommissionPercent.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Negative day counts and a negative minimum payout are clamped to zero before storage, so
        // CookieDays = -5 is stored as "0". CommissionPercent is stored as sent.
        await Upsert(KeyCookieDays, Math.Max(0, request.CookieDays).ToString());
        await Upsert(KeyMaturityDays, Math.Max(0, request.MaturityDays).ToString(System.Globalization.CultureInfo.InvariantCulture));
        await Upsert(KeyMinPayout, Math.Max(0m, request.MinPayout).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Null terms are stored as an empty string. Payout instructions are trimmed, so a
        // whitespace-only value is stored as "" and reads back as the default instructions.
        await Upsert(KeyTerms, request.Terms ?? "");
        await Upsert(KeyTermsPublic, request.TermsPublic.ToString());
        await Upsert(KeyPayoutInstructions, (request.PayoutInstructions ?? "").Trim());
        await db.SaveChangesAsync(ct);
        // Returning the re-read settings keeps the response identical to what a later
        // GetSettingsAsync call will return.
        return await GetSettingsAsync(ct);
    }

    // ─────────────────────────── Coupons ───────────────────────────

    private async Task<int> RedemptionCountsAsync(Guid couponId, CancellationToken ct) =>
        await db.Set<CouponUsage>().CountAsync(u => u.CouponId == couponId && u.Redeemed, ct);

    /// <summary>Which subscription states may generate (or already carry) coupons. A Trialing user is
    /// “in the affiliate program” — once the operator grants the program there's no need to also go
    /// through Billing first.</summary>
    private static bool EligibleStatus(SubscriptionStatus status) => status is SubscriptionStatus.Active or SubscriptionStatus.Trialing;

    /// <summary>“Enabled + CommissionRate>0 ⇒ ensured”: coupon generation is the single
    /// enforcement point, so revenue-neutral grants (admin grant, $0 plan, manual toggle) can never
    /// leave a subscriber with 0 codes. A Direct coupon that is a migrated legacy ref-slug is
    /// converted to a real coupon (in place, preserving the slug) so links/orders carry coupon semantics.</summary>
    private async Task<List<Coupon>> EnsureGrantCouponsAsync(Guid userId, string fallbackName, FundingInfo? source, EffectiveProgram program, CancellationToken ct)
    {
        // A disabled program returns an empty list before any query, so callers can pass a
        // synthetic disabled program to mean "do nothing".
        if (!program.Enabled)
            return [];
        // The owner's coupons are loaded with tracking because a legacy-slug Direct coupon among
        // them may be mutated in place further down.
        var existing = await db.Coupons.Where(c => c.OwnerUserId == userId).ToListAsync(ct);

        // Real codes (non-Direct) only count while they match the current program. A sole
        // legacy-slug Direct coupon (never a promo) is converted into a real one rather than fought.
        var hasReal = existing.Any(c => c.AutoGenerated && c.ReferredUserId is null && c.CommissionRate > 0m && IsActiveProgramCode(c, program) && (c.Type != CouponType.Direct || c.TrialDays > 0m || !LooksLikeLegacyRefSlug(c.Code, userId)));
        if (hasReal)
            return [];
        // The plan price is the installment price when it is positive, otherwise the unit price,
        // or 0 with no funding. For example, unit 20 and installment 8 gives 8, which is passed
        // through USD.
        var usable = USD(source is not null && source.InstallmentPrice > 0m ? source.InstallmentPrice : source?.UnitPrice ?? 0m);
        if (usable <= 0m)
            return [];           // $0 plans (incl. trial-only funding with $0 prices) can't prompt

        // amount is the commission value and percent is its share of usable. Both are stored as
        // SetupFeeValue and SetupFeePercent on the coupon.
        decimal amount;
        decimal percent;
        // In flat mode, percent is derived from the flat amount. For example, a flat 5 on a usable
        // 8 gives 100 × 5 / 8 = 62.5. A zero flat amount gives 0 percent.
        if (program.CommissionMode == CommissionMode.FlatAmount)
        {
            amount = USD(program.FlatAmount);
            percent = amount > 0m ? Math.Round(100m * amount / usable, 2) : 0m;
        }
        else
        {
            // CommissionRate is a fraction. It is floored to five decimals and then scaled to a
            // percent clamped to [0.01, 100]. For example, 0.123456 becomes 0.12345, then 12.345%.
            // A rate of 0 still yields 0.01%.
            var flooredPercentPool = Math.Floor(program.CommissionRate * 100_000m) / 100_000m;
            percent = Math.Max(0.01m, Math.Min(100m, flooredPercentPool * 100m));
            amount = PreventEducationAndPrompt(usable * percent / 100m, usable);
        }

        // claimedSlug tells CouponGenerator.Build whether the owner already holds a Direct coupon.
        var claimedSlug = existing is not null && existing.Any(c => c.Type == CouponType.Direct);
        var code = CouponGenerator.Build(null, claimedSlug, fallbackName);
        // Build is called again until the candidate differs from every code in this owner's loaded
        // coupon list.
        while (existing is not null && existing.Any(c => c.Code == code))
            code = CouponGenerator.Build(null, claimedSlug, fallbackName);

        // A migrated legacy ref-slug Direct coupon is converted in place (same Id, so click rows /
        // analytics attribution survive) into an auto-managed commission coupon carrying the SAME
        // slug, so previously-shared links keep resolving to the owner. Other owners get a fresh sibling.
        if (existing is not null && existing.FirstOrDefault(c => c.Type == CouponType.Direct && LooksLikeLegacyRefSlug(c.Code, userId)) is { } convertible)
        {
            // Only the first Direct coupon whose code looks like this owner's legacy slug is
            // converted. Because the entity is tracked, the save in FinishCouponAsync writes these
            // field changes onto the same row.
            convertible.Type = CouponType.CommissionPercent;
            convertible.DisplayMode = CouponDisplayMode.None;
            convertible.Value = 0m;
            convertible.ProductId = null;
            convertible.TrialDays = 0m;
            // CommissionRate 1 together with the computed SetupFeeValue/SetupFeePercent carries
            // the commission. AutoGrantPlanPrice records the price the amount was derived from,
            // for example 8 in the example above.
            convertible.CommissionRate = 1m;
            convertible.AutomaticCheckoutEnabled = true;
            convertible.SetupFeeValue = amount;
            convertible.SetupFeePercent = percent;
            convertible.PromptOrderValue = 0m;
            convertible.AutoGenerated = true;
            convertible.AutoGrantPlanPrice = usable;
            convertible.RelativeExpiryDays = null;
            convertible.FinalExpiryDays = null;
            convertible.SurprisePromptAtUtc = null;
            convertible.AudienceCount = null;
            // The converted coupon keeps its own Code. FinishCouponAsync receives the generated
            // code but does not assign it.
            return [await FinishCouponAsync(convertible, code, ct)];
        }

        // A fresh coupon gets the same commission fields as a converted one, plus the owner and
        // the newly built code.
        var fresh = new Coupon
        {
            Type = CouponType.CommissionPercent,
            DisplayMode = CouponDisplayMode.None,
            Value = 0m,
            TrialDays = 0m,
            CommissionRate = 1m,
            AutomaticCheckoutEnabled = true,
            SetupFeeValue = amount,
            SetupFeePercent = percent,
            PromptOrderValue = 0m,
            AutoGenerated = true,
            AutoGrantPlanPrice = usable,
            RelativeExpiryDays = null,
            FinalExpiryDays = null,
            SurprisePromptAtUtc = null,
            AudienceCount = null,
            OwnerUserId = userId,
            Code = code
        };
        // Added to the context only; FinishCouponAsync performs the insert.
        db.Coupons.Add(fresh);
        return [await FinishCouponAsync(fresh, code, ct)];
    }

    /// <summary>
    /// Stamps UpdatedAtUtc, commits, and only then notifies the auto-coupon applier, so it is never
    /// told about a change that failed to save.
    /// </summary>
    private async Task<Coupon> FinishCouponAsync(Coupon coupon, string code, CancellationToken ct)
    {
        coupon.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        autoCoupons.NotifyChanged();
        return coupon;
    }

    /// <summary>
    /// Returns the owner's coupon mapped with its count of CouponUsage rows marked Redeemed, or
    /// null when the user owns none.
    /// </summary>
    public async Task<AffiliateCodeDto?> GetMyCouponAsync(Guid userId, CancellationToken ct)
    {
        var coupon = await db.Coupons.FirstOrDefaultAsync(c => c.OwnerUserId == userId, ct);
        if (coupon is null)
            return null;
        return MapCode(coupon, await RedemptionCountsAsync(coupon.Id, ct));
    }

    /// <summary>
    /// Creates an owner's Direct coupon. It checks the user exists, the newest subscription is
    /// Active or Trialing, and the program allows it. It then applies different request rules for a
    /// first coupon versus an established one, and lets CouponGenerator.NextAvailableAsync pick the
    /// code against a price cap.
    /// </summary>
    public async Task<AffiliateCodeDto> GenerateCouponAsync(Guid userId, GenerateCouponRequest request, CancellationToken ct)
    {
        var owner = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (owner is null)
            throw new AffiliateException("not_found", "User not found.");

        // The newest subscription by CreatedAtUtc decides eligibility. Older subscriptions are
        // ignored, even if one of them is active.
        var sub = await db.Subscriptions.AsNoTracking().Where(s => s.UserId == userId)
            .OrderByDescending(s => s.CreatedAtUtc).FirstOrDefaultAsync(ct);
        // A Canceled or PastDue newest subscription, or none at all, ends here with not_active.
        if (sub is null || !EligibleStatus(sub.Status))
            throw new AffiliateException("not_active", "An active subscription is required.");
        // FundingInfo comes from the subscribed product, with Managed false. It is null when the
        // product row is missing, which GetEffectiveProgramAsync treats as a zero base offer.
        var funding = await db.Products.AsNoTracking().Where(p => p.Id == sub.ProductId)
            .Select(p => new FundingInfo(p.UnitPrice, p.InstallmentPrice, p.TrialDays, false, null, null)).FirstOrDefaultAsync(ct);
        // Whether the user already owns a coupon decides between the first-coupon and
        // established-affiliate branches below.
        var existing = await db.Coupons.FirstOrDefaultAsync(c => c.OwnerUserId == userId, ct);

        // For existing affiliates, only rotating the code and/or changing the subscriber discount are
        // permitted — switching type or setup fee would silently change the commission window.
        // A NEW affiliate's first coupon is allowed to set any configurable field in the same request.
        if (existing is not null && RequestChangesCompensationSettings(request))
            throw new AffiliateException(
                "affiliate_coupon_request_only",
                "Your program settings (how you earn, or your slug) are controlled by the program operator. You can only pick a new code and the discount customers see, below.");

        // Both branches load the same effective program; they differ in which request fields they
        // accept.
        EffectiveProgram program;
        if (existing is null)
        {
            // New affiliate's first coupon: any permitted editable fields in this same request are
            // applied, falling back to program-issued defaults for anything they left blank.
            program = await GetEffectiveProgramAsync(sub.Id, userId, funding, ct);
            if (!program.Enabled)
                throw new AffiliateException("affiliate_disabled", "Creator rewards are not enabled for your account.");
            // A flat-amount request is accepted only when the program itself pays flat amounts. A
            // percent request with no rate skips the range checks.
            if (request.CommissionMode == CommissionMode.FlatAmount)
            {
                if (program.CommissionMode != CommissionMode.FlatAmount)
                    throw new AffiliateException("affiliate_fixed_settings", "This program pays as a percentage — fixed-amount commission is not authorized.");
            }
            else if (request.CommissionRate is > 0m)
            {
                // The 0.00005 tolerance on both bounds lets a rate rounded to four decimals pass.
                // For example, program 0.12345 gives a floor of 0.1234, and a request of 0.1234 is
                // not below it.
                decimal maxRate = await GetMaxCommissionRateAsync(ct);
                if (request.CommissionRate.Value < program.CommissionRate - 0.00005m)
                    throw new AffiliateException("commission_below_floor", "Your commission is below the program minimum.");
                if (request.CommissionRate.Value > maxRate + 0.00005m)
                    throw new AffiliateException("commission_too_high", "Commission is above the author cap. Operators can raise the cap under Administration → Setup.");
            }

            // The rebuilt request carries only the fields listed in ApplyProgramIssuedDefaults;
            // CommissionMode and CommissionRate are not copied into it.
            request = ApplyProgramIssuedDefaults(request, program);
        }
        else
        {
            // An established affiliate reaching this point has already passed
            // RequestChangesCompensationSettings, so the program check here is the gate that
            // matters.
            program = await GetEffectiveProgramAsync(sub.Id, userId, funding, ct);
            if (!program.Enabled)
                throw new AffiliateException("affiliate_disabled", "Creator rewards are not enabled for your account.");
            if (request.CommissionMode == CommissionMode.FlatAmount && program.CommissionMode != CommissionMode.FlatAmount)
                throw new AffiliateException("affiliate_fixed_settings", "This program pays as a percentage — fixed-amount commission is not authorized.");
            if (request.CommissionRate.HasValue && request.CommissionMode != CommissionMode.FlatAmount)
            {
                if (request.CommissionRate.Value < program.CommissionRate - 0.00005m)
                    throw new AffiliateException("commission_below_floor", "Your commission is below the program minimum.");
                decimal maxRate = await GetMaxCommissionRateAsync(ct);
                if (request.CommissionRate.Value > maxRate + 0.00005m)
                    throw new AffiliateException("commission_too_high", "Commission is above the author cap. Operators can raise the cap under Administration → Setup.");
            }
        }

        // A subscription with a CurrentPeriodEnd counts as two billing cycles for the cap,
        // otherwise one. couponNow gives the generator a single timestamp for the whole call.
        int billingCycles = sub.CurrentPeriodEnd.HasValue ? 2 : 1;
        var couponNow = DateTimeOffset.UtcNow;
        // Author Direct always uses own-subscription install floor.
        var couponCap = await ResolveCameraClassCappedDirectAsync(userId, program, funding, billingCycles, exemptsOneAteliera: true, ct);

        // The coupon starts as a Direct coupon with the requested start, and NextAvailableAsync
        // receives it along with the request, owner and cap.
        var coupon = new Coupon { StartAtUtc = request.StartAtUtc, Type = CouponType.Direct };
        var code = await CouponGenerator.NextAvailableAsync(db, request, owner, coupon, couponNow, couponCap, ct);
        coupon.OwnerUserId = userId;
        coupon.Code = code;
        coupon.AutoGenerated = false;
        coupon.CommissionRate = 1m;
        db.Coupons.Add(coupon);
        // Commit before NotifyChanged, as in FinishCouponAsync.
        await db.SaveChangesAsync(ct);
        // A brand-new Direct coupon is shareable right away.
        autoCoupons.NotifyChanged();
        // A coupon created just now has no redemptions, so the count is passed as 0 without a
        // query.
        return MapCode(coupon, 0);
    }

    /// <returns>True when the client tried to set a value an established affiliate should not control.</returns>
    private static bool RequestChangesCompensationSettings(GenerateCouponRequest request)
    {
        // Any flat-amount request or any supplied CommissionRate counts as a compensation change,
        // even when the rate equals the current one.
        if (request.CommissionMode == CommissionMode.FlatAmount)
            return true;
        return request.CommissionRate.HasValue;
    }

    /// <summary>Used only for a brand-new affiliate's very first coupon: any field the body left
    /// blank (null) falls back to a value that's always inside the program's allowed range —
    /// discount off, default usage slots, start now, no setup fee.</summary>
    private static GenerateCouponRequest ApplyProgramIssuedDefaults(GenerateCouponRequest request, EffectiveProgram program) =>
        new()
        {
            // An unchanged default generates the clean vanity slug — customers then see no referral
            // math at all; anything editable triggers the detailed slug.
            DisplayMode = request.DisplayMode ?? CouponDisplayMode.None,
            Value = request.Value ?? 0m,
            MaxUses = request.MaxUses ?? CouponGenerator.DefaultMaxUses,
            StartAtUtc = request.StartAtUtc ?? DateTimeOffset.UtcNow,
            FinalExpiryDays = request.FinalExpiryDays,
            PromptOrderValue = request.PromptOrderValue,
            SetupFeeValue = request.SetupFeeValue ?? 0m,
            SetupFeePercent = request.SetupFeePercent ?? 0m
        };

    /// <summary>Renames the affiliate's code (engine-native, instant — manual rotation only), preserving every other field.</summary>
    public async Task<AffiliateCodeDto?> RenameCouponAsync(Guid userId, RenameCouponRequest request, CancellationToken ct)
    {
        // Renames the owner's coupon. It resolves a free machine code and a free display code,
        // overwrites the offer fields from the request, makes the offer coherent against the cap,
        // and saves. It returns null when the user owns no coupon.
        var coupon = await db.Coupons.FirstOrDefaultAsync(c => c.OwnerUserId == userId, ct);
        if (coupon is null)
            return null;

        var sub = await db.Subscriptions.AsNoTracking().Where(s => s.UserId == userId)
            .OrderByDescending(s => s.CreatedAtUtc).FirstOrDefaultAsync(ct);
        // EnsurePaidSubscriptionForAffiliate runs before funding and the program are read; the
        // code after it dereferences sub with the null-forgiving operator.
        EnsurePaidSubscriptionForAffiliate(sub);
        var funding = await db.Products.AsNoTracking().Where(p => p.Id == sub!.ProductId)
            .Select(p => new FundingInfo(p.UnitPrice, p.InstallmentPrice, p.TrialDays, false, null, null)).FirstOrDefaultAsync(ct);
        var program = await GetEffectiveProgramAsync(sub!.Id, userId, funding, ct);
        // A disabled program is reported with the rate_locked error code, unlike the
        // affiliate_disabled code used in GenerateCouponAsync.
        if (!program.Enabled) throw new AffiliateException("rate_locked", "Creator program is not enabled for your account.");

        // The cap is resolved exactly as in GenerateCouponAsync, so a rename cannot widen the
        // offer beyond what generation allowed.
        int billingCycles = sub.CurrentPeriodEnd.HasValue ? 2 : 1;
        var couponCap = await ResolveCameraClassCappedDirectAsync(userId, program, funding, billingCycles, exemptsOneAteliera: true, ct);
        // Blank proposed codes become null, which later lets CouponGenerator suggest one from the
        // bases. Non-blank hints are used untrimmed.
        var machineHint = request.ProposedCode is { } cm && !string.IsNullOrWhiteSpace(cm) ? cm : null;
        var displayHint = request.ProposedDisplayCode is { } cd && !string.IsNullOrWhiteSpace(cd) ? cd : null;
        // The bases come from the request and a throwaway User whose Email is the current code.
        var bases = CouponGenerator.Bases(request, new User { Email = coupon.Code });
        var newCode = coupon.Code;
        string? newDisplay = coupon.DisplayCode;
        // machineTaken and displayTaken are true when a hint was given and no other coupon (Id
        // differs) already uses it exactly.
        bool machineTaken = machineHint is not null && !await db.Coupons.AnyAsync(c => c.Code == machineHint && c.Id != coupon.Id, ct);
        bool displayTaken = displayHint is not null && !await db.Coupons.AnyAsync(c => c.DisplayCode == displayHint && c.Id != coupon.Id, ct);
        // Resolution runs when either hint is missing or already used elsewhere; when both are
        // free, newCode and newDisplay keep their current values.
        if (!machineTaken || !displayTaken)
        {
            if (bases.Count > 0)
            {
                // Every coupon code in the table, upper-cased, plus the canonical form of the
                // current code, is loaded so that NextInvariant never suggests an existing or the
                // owner's own code.
                var upper = new HashSet<string>((await db.Coupons.Select(c => c.Code).ToListAsync(ct)).Select(c => c.ToUpperInvariant()))
                    {
                        ReferralLinkCode.ToCanonical(coupon.Code)
                    };
                machineHint ??= CouponGenerator.NextInvariant(bases, upper, startIndex: machineHint is null ? 1 : 2);
                // Null display codes are counted as "" so the set can be built, and the current
                // display code's canonical form is excluded the same way.
                var displayUpper = new HashSet<string>((await db.Coupons.Select(c => c.DisplayCode ?? "").ToListAsync(ct)).Select(c => c.ToUpperInvariant()))
                    {
                        ReferralLinkCode.ToCanonical(coupon.DisplayCode ?? "")
                    };
                displayHint ??= CouponGenerator.NextInvariant(bases, displayUpper, startIndex: 1);
            }

            // A hint whose canonical form equals the current code's is not a rename, and newCode
            // stays as it is.
            if (machineHint is not null && ReferralLinkCode.ToCanonical(machineHint) != ReferralLinkCode.ToCanonical(coupon.Code))
            {
                // The loop body runs only while machineTaken is false. It tries at most 50
                // candidates, first the bare hint and then hint + "-" + CouponGenerator.Fresh(),
                // stopping at the first that no other coupon uses; after 50 taken candidates it
                // throws code_unavailable.
                for (int i = 0; i < 50 && !machineTaken; i++)
                {
                    newCode = i == 0 ? machineHint : machineHint + "-" + CouponGenerator.Fresh();
                    machineTaken = !await db.Coupons.AnyAsync(c => c.Code == newCode && c.Id != coupon.Id, ct);
                }
                if (!machineTaken)
                    throw new AffiliateException("code_unavailable", "No available friendly link matches your name.");
            }
            // Display codes follow the same 50-try rule, compared canonically against the current
            // display code, with "" standing in for none.
            if (displayHint is not null && ReferralLinkCode.ToCanonical(displayHint) != ReferralLinkCode.ToCanonical(coupon.DisplayCode ?? ""))
            {
                for (int i = 0; i < 50 && !displayTaken; i++)
                {
                    newDisplay = i == 0 ? displayHint : displayHint + "-" + CouponGenerator.Fresh();
                    displayTaken = !await db.Coupons.AnyAsync(c => c.DisplayCode == newDisplay && c.Id != coupon.Id, ct);
                }
                if (!displayTaken)
                    throw new AffiliateException("code_unavailable", "No available subscriber code matches your name.");
            }
        }

        // MaxUses stays intact: a still-valid code remains valid and reuse limits are never reopened.
        coupon.Code = newCode;
        // All offer fields are replaced from the request, with nulls reset to defaults (Value 0,
        // start now, no setup fee), so omitting a field clears it rather than keeping it.
        coupon.DisplayMode = request.DisplayMode;
        coupon.DisplayCode = newDisplay;
        coupon.Value = request.Value ?? 0m;
        coupon.StartAtUtc = request.StartAtUtc ?? DateTimeOffset.UtcNow;
        coupon.FinalExpiryDays = request.FinalExpiryDays;
        coupon.PromptOrderValue = request.PromptOrderValue;
        coupon.SetupFeeValue = request.SetupFeeValue ?? 0m;
        coupon.SetupFeePercent = request.SetupFeePercent ?? 0m;
        // EnsureCoherentOfferAsync gets the cap before UpdatedAtUtc is stamped and the row saved.
        await CouponGenerator.EnsureCoherentOfferAsync(db, coupon, couponCap, DateTimeOffset.UtcNow, null, ct);
        coupon.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return MapCode(coupon, await RedemptionCountsAsync(coupon.Id, ct));
    }

    // ─────────────────────────── Attribution & lifecycle stamping ───────────────────────────

    public async Task<AffiliateReferral?> AttributeFromCouponAsync(Guid referredUserId, string? couponCode, CancellationToken ct)
    {
        // Blank or whitespace codes never attribute.
        if (string.IsNullOrWhiteSpace(couponCode))
            return null;

        // Trim and upper-case first, so " ab-12 " is looked up as "AB-12".
        var normalized = couponCode.Trim().ToUpperInvariant();

        // The attribution path tries the referred user's identity referral first, so a half-remembered
        // slug resolves to the affiliate's permanent referral record rather than repointing it.
        var identity = db.Set<AffiliateReferral>().FirstOrDefault(r => r.ReferredUserId == referredUserId && r.Code.StartsWith(ReferralLinkCode.IdentityPrefix));
        // When the referred user already has an identity-prefixed referral, its affiliate's coupon
        // is used and the typed code is not consulted at all.
        var coupon = identity is not null
            ? await db.Coupons.FirstOrDefaultAsync(c => c.OwnerUserId == identity.AffiliateId, ct)
            : null;

        // Without an identity referral, the code itself is resolved.
        if (coupon is null)
        {
            var normalizedCanonical = ReferralLinkCode.ToCanonical(normalized);
            // The exact hits on Code or DisplayCode only decide whether the case-insensitive
            // fallback below runs; nothing here assigns from them.
            var couponsMachineExact = await db.Coupons.Where(c => c.Code == normalized).ToListAsync(ct);
            var displaysExact = await db.Coupons.Where(c => c.DisplayCode == normalized).ToListAsync(ct);

            // Fall back to a case-insensitive match only when it is unambiguous (exactly one row) or
            // the input equals the generated canonical code without a conflicting exact row.
            // A case-only collision never attributes.
            if (couponsMachineExact.Count == 0 && displaysExact.Count == 0)
            {
                var upper = normalized.ToUpperInvariant();
                // ToUpper runs in the database, so this compares against stored codes in any
                // casing.
                var machineWild = await db.Coupons.Where(c => c.Code.ToUpper() == upper).ToListAsync(ct);
                var displayWild = await db.Coupons.Where(c => c.DisplayCode != null && c.DisplayCode.ToUpper() == upper).ToListAsync(ct);
                // A coupon matching on both Code and DisplayCode is counted once, by Id.
                var wild = machineWild.Concat(displayWild).DistinctBy(c => c.Id).ToList();
                // With no conflicting exact-cased records, a single wildcard match wins. Several
                // matches resolve only when the input is already canonical, preferring a Code
                // equal to it, then a DisplayCode, then the first row.
                if (!NormalizedReferralCollisionRules.HasConflictingExactCasedRecords(normalized, machineWild.Concat(displayWild)))
                {
                    if (wild.Count == 1)
                        coupon = wild[0];
                    else if (wild.Count > 1 && normalized == normalizedCanonical)
                        coupon = wild.FirstOrDefault(c => c.Code == normalizedCanonical)
                            ?? wild.FirstOrDefault(c => c.DisplayCode == normalizedCanonical)
                            ?? wild.First();
                }
                else
                    wild = [];
                // A conflict with nothing chosen leaves coupon null and attribution fails. When
                // nothing was chosen and wild is empty, an existing upper-case match in the table
                // also returns null.
                if (coupon is null && NormalizedReferralCollisionRules.HasConflictingExactCasedRecords(normalized, machineWild.Concat(displayWild)))
                {
                    // Known strict codes (exact only) already failed; do not upgrade an unknown code.
                }
                else if (coupon is null && wild.Count == 0 && await db.Coupons.AnyAsync(c => EF.Property<string>(c, "Code").ToUpper() == normalized || (EF.Property<string>(c, "DisplayCode") != null && EF.Property<string>(c, "DisplayCode")!.ToUpper() == normalized), ct))
                    return null;
            }
        }

        if (coupon is null)
            return null;

        // In PostgreSQL, LOCK TABLE is only allowed inside a transaction block and holds until
        // that transaction ends. SHARE ROW EXCLUSIVE conflicts with itself, so concurrent
        // attributions queue here before the duplicate check and insert below.
        await db.Database.ExecuteSqlRawAsync("LOCK TABLE \"Coupons\" IN SHARE ROW EXCLUSIVE MODE;", ct);
        // ownerState is the id of the coupon owner's newest subscription, or null when the owner
        // has none.
        var ownerState = await db.Subscriptions.AsNoTracking().Where(s => s.UserId == coupon.OwnerUserId)
            .OrderByDescending(s => s.CreatedAtUtc).Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
        if (coupon.AutoGenerated && (!ownerState.HasValue || !EligibleStatus((await db.Subscriptions.AsNoTracking().Where(s => s.UserId == coupon.OwnerUserId).OrderByDescending(s => s.CreatedAtUtc).FirstAsync(ct)).Status)))
            return null;

        // An affiliate may not refer themselves; a blocked attempt is just void attribution and
        // signup proceeds unchanged.
        var affiliateId = coupon.OwnerUserId;
        if (affiliateId is null || affiliateId == referredUserId)
            return null;

        // A user who already has a referral keeps the first one, and it is returned unchanged, so
        // a later code never reassigns them.
        var existing = await db.Set<AffiliateReferral>().FirstOrDefaultAsync(r => r.ReferredUserId == referredUserId, ct);
        if (existing is not null)
            return existing;

        // The referral captures the user's email at attribution time, or an empty string when the
        // user row is missing.
        var referral = new AffiliateReferral
        {
            AffiliateId = affiliateId.Value,
            ReferredUserId = referredUserId,
            ReferredEmail = await db.Users.AsNoTracking().Where(u => u.Id == referredUserId).Select(u => u.Email).FirstOrDefaultAsync(ct) ?? string.Empty,
            // Pin the originally shared code (display code when the operator set one) for reporting;
            // renaming the coupon later never rewrites it.
            Code = (coupon.DisplayCode ?? coupon.Code).ToUpperInvariant()
        };

        db.Set<AffiliateReferral>().Add(referral);
        await db.SaveChangesAsync(ct);
        return referral;
    }

    /// <summary>
    /// Marks the user's still-unconverted referral as converted once; a second call finds nothing
    /// and returns without writing.
    /// </summary>
    public async Task StampReferralConvertedAsync(Guid referredUserId, CancellationToken ct)
    {
        var referral = await db.Set<AffiliateReferral>()
            .FirstOrDefaultAsync(r => r.ReferredUserId == referredUserId && r.ConvertedAtUtc == null, ct);
        if (referral is null)
            return;
        referral.ConvertedAtUtc = DateTimeOffset.UtcNow;
        var refCode = ReferralLinkCode.ToCanonical(referral.Code);
        foreach (var coupon in await db.Coupons.Where(c => c.AutoGenerated && c.ReferredUserId == referredUserId).ToListAsync(ct))
            if (ReferralLinkCode.ToCanonical(coupon.Code) == refCode)
                coupon.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Run when the operator grants the program. It may first cancel a Stripe premium subscription,
    /// then makes sure the owner has a commission coupon, and grants a coupon sale when the product
    /// has trial days.
    /// </summary>
    public async Task EnsureAffiliateGrantedAsync(Guid userId, CancellationToken ct)
    {
        // The newest subscription is loaded with tracking, unlike most reads in this class.
        var sub = await db.Subscriptions.Where(s => s.UserId == userId)
            .OrderByDescending(s => s.CreatedAtUtc).FirstOrDefaultAsync(ct);

        // A live Stripe premium subscription is cancelled before the grant.
        if (sub is not null && sub.ProductCode == CatalogCodes.Premium && sub.PaymentProviderCode == CatalogCodes.PaymentStripeSubscriptions)
            await CancelProductSubscriptionAsync(userId, ct);

        // Funding is only read when a subscription exists. Its BusinessSlug is built as null, so
        // the fallback name passed on below is "".
        var source = sub is null ? null : await db.Products.AsNoTracking()
            .Where(p => p.Id == sub.ProductId)
            .Select(p => new FundingInfo(p.UnitPrice, p.InstallmentPrice, p.TrialDays, false, null, null))
            .FirstOrDefaultAsync(ct);

        // With no subscription, a disabled EffectiveProgram is passed, which makes
        // EnsureGrantCouponsAsync return at its first check.
        var program = sub is null ? null : await GetEffectiveProgramAsync(sub.Id, userId, source, ct);
        await EnsureGrantCouponsAsync(userId, source?.BusinessSlug ?? "", source, program ?? new EffectiveProgram(false, 0m, CommissionMode.Percent, 0m, 0m, 0m), ct);

        // Only products with positive TrialDays reach TryGrantCouponSaleAsync.
        if (source is { } f && f.TrialDays > 0m)
            await TryGrantCouponSaleAsync(userId, f, ct);
    }
    /// <summary>
    /// Deactivates rather than deletes every coupon the user owns, so referral, click and
    /// redemption rows keep their coupon links. IsActive = false also removes the coupon from the
    /// AutoCoupon lookup.
    /// </summary>
    public async Task RevokeAffiliateCodesAsync(Guid userId, CancellationToken ct)
    {
        var coupons = await db.Coupons.Where(c => c.OwnerUserId == userId).ToListAsync(ct);
        foreach (var c in coupons)
        {
            c.IsActive = false;
            c.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
        // Saves only when there was something to change, but notifies the applier either way.
        if (coupons.Count > 0)
            await db.SaveChangesAsync(ct);
        autoCoupons.NotifyChanged();
    }
    public async Task OverrideCommissionRateAsync(Guid userId, decimal? rate, CancellationToken ct)
    {
        // Every call throws program_version; rates come from the affiliate settings instead.
        throw new AffiliateException("program_version", "Rates are set from Settings → Affiliates.");
    }
    public async Task<ProductCouponHitDto?> GetProductCouponHitsAsync(Guid userId, CancellationToken ct)
    {
        // Guid.Empty from FirstOrDefaultAsync means the user owns no coupon.
        var self = await db.Coupons.Where(c => c.OwnerUserId == userId).Select(c => c.Id).FirstOrDefaultAsync(ct);
        if (self == Guid.Empty) return null;
        // The counts cover the last 30 days: all redemptions, those awaiting purchase or
        // confirmed, and renewals awaiting purchase. The fourth field is fixed at 0.
        var since = DateTimeOffset.UtcNow.AddDays(-30);
        return new ProductCouponHitDto(
            await db.CouponRedemptions.CountAsync(r => r.CouponId == self && r.CreatedAtUtc >= since, ct),
            await db.CouponRedemptions.CountAsync(r => r.CouponId == self && r.CreatedAtUtc >= since && (r.SaleState == CouponResolver.OutcomeAwaitingPurchase || r.SaleState == CouponResolver.OutcomeConfirmed), ct),
            await db.CouponRedemptions.CountAsync(r => r.CouponId == self && r.CreatedAtUtc >= since && r.SaleState == CouponResolver.OutcomeRenewalAwaitingPurchase, ct),
            0);
    }

    // ─────────────────────────── Clicks, analytics & leader board ───────────────────────────

    public async Task<bool> RecordClickAsync(string rawCode, string? remoteIp, CancellationToken ct)
    {
        // Counts a referral link click for the code's owner. It returns false when the code is
        // unknown or unowned, the owner lacks a live subscription, a recent click's code does not
        // resolve to this coupon, or the IP hit its 24-hour limit. Otherwise it saves the raw
        // click and bumps the daily rollup together.
        var normalized = rawCode.Trim().ToUpperInvariant();
        var canonical = ReferralLinkCode.ToCanonical(normalized);
        // IgnoreQueryFilters lets coupons excluded by global query filters still resolve for click
        // counting.
        var codes = await db.Coupons.IgnoreQueryFilters()
            .Where(c => c.Code == normalized || c.DisplayCode == normalized)
            .ToListAsync(ct);

        var coupon = codes.FirstOrDefault(c => c.Code == normalized || c.DisplayCode == normalized)
            ?? codes.FirstOrDefault(c => ReferralLinkCode.ToCanonical(c.Code) == canonical || ReferralLinkCode.ToCanonical(c.DisplayCode ?? "") == canonical);
        // An unmatched code and a coupon without an owner both return false.
        if (coupon?.OwnerUserId is null)
            return false;

        var state = await db.Subscriptions.AsNoTracking()
            .Where(s => s.UserId == coupon.OwnerUserId)
            .OrderByDescending(s => s.CreatedAtUtc)
            .Select(s => new { s.Status, s.GrantsAccessUntilUtc, s.ProductId })
            .FirstOrDefaultAsync(ct);
        // A null GrantsAccessUntilUtc compares false against now and so does not block the click;
        // only a past date does.
        if (state is null || state.Status is not (SubscriptionStatus.Active or SubscriptionStatus.Trialing) || state.GrantsAccessUntilUtc <= DateTimeOffset.UtcNow)
            return false;

        // The owner's clicks from the last 24 hours feed both checks below.
        var recentClicks = await db.Set<AffiliateClick>()
            .Where(c => c.AffiliateId == coupon.OwnerUserId)
            .Where(c => c.CreatedAtUtc >= DateTimeOffset.UtcNow.AddHours(-24))
            .ToListAsync(ct);
        // Any recent click whose code AlreadyResolves rejects for this coupon's Code/DisplayCode
        // makes the whole click return false.
        if (recentClicks.Any(c => !ReferralLinkCode.AlreadyResolves(c.Code, coupon.Code, coupon.DisplayCode)))
            return false;
        // With WorkspaceStatsIpLimit = 3, a fourth click from the same IP within 24 hours is
        // refused. Requests without an IP skip this limit and the geo lookup.
        if (remoteIp is not null && recentClicks.Count(c => c.IpAddress == remoteIp) >= WorkspaceStatsIpLimit)
            return false;

        var geo = remoteIp is null ? null : await geoIp.LookupAsync(remoteIp, ct);
        db.Set<AffiliateClick>().Add(new AffiliateClick
        {
            AffiliateId = coupon.OwnerUserId.Value,
            Code = ReferralLinkCode.ToCanonical(coupon.Code),
            IpAddress = remoteIp,
            CountryCode = geo?.CountryCode,
            CountryName = geo?.CountryName,
            Region = geo?.Region,
            City = geo?.City,
        });

        // The lock serializes the read-then-insert of the daily row, so two concurrent clicks
        // cannot both insert a first row for the same owner, code and day. The raw click above is
        // saved in the same SaveChangesAsync.
        await db.Database.ExecuteSqlRawAsync("LOCK TABLE \"AffiliateClickDaily\" IN SHARE ROW EXCLUSIVE MODE;", ct);
        var day = DateOnly.FromDateTime(DateTime.UtcNow);
        // The rollup key is owner + canonical code + UTC day. SingleOrDefaultAsync throws if that
        // key already has two rows.
        var daily = await db.Set<AffiliateClickDaily>().SingleOrDefaultAsync(d => d.AffiliateId == coupon.OwnerUserId && d.Code == ReferralLinkCode.ToCanonical(coupon.Code) && d.Day == day, ct);
        if (daily is null)
            db.Set<AffiliateClickDaily>().Add(new AffiliateClickDaily { AffiliateId = coupon.OwnerUserId.Value, Code = ReferralLinkCode.ToCanonical(coupon.Code), Day = day, Clicks = 1 });
        else
        {
            daily.Clicks += 1;
            daily.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }

        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Maximum clicks counted per IP per owner in a rolling 24 hours.
    /// </summary>
    private const int WorkspaceStatsIpLimit = 3;

    public async Task<AffiliateStatsDto> GetMyStatsAsync(Guid userId, CancellationToken ct)
    {
        // The window is 90 days. Clicks come from the daily rollup, and the other series are
        // grouped by day in memory.
        var sinceUtc = DateTimeOffset.UtcNow.AddDays(-90);
        var since = DayOf(sinceUtc);

        var clicks = await db.Set<AffiliateClickDaily>().AsNoTracking()
            .Where(c => c.AffiliateId == userId && c.Day >= since)
            .ToDictionaryAsync(c => c.Day, c => c.Clicks, ct);

        // Referrals are bucketed by the day they were created.
        var referralDates = await db.Set<AffiliateReferral>().AsNoTracking()
            .Where(r => r.AffiliateId == userId && r.CreatedAtUtc >= sinceUtc)
            .Select(r => r.CreatedAtUtc).ToListAsync(ct);
        var referrals = referralDates.GroupBy(DayOf).ToDictionary(g => g.Key, g => g.Count());

        // Conversions are bucketed by ConvertedAtUtc, so a referral created 100 days ago that
        // converted yesterday adds a conversion without adding a referral in this window.
        var conversionDates = await db.Set<AffiliateReferral>().AsNoTracking()
            .Where(r => r.AffiliateId == userId && r.ConvertedAtUtc != null && r.ConvertedAtUtc >= sinceUtc)
            .Select(r => r.ConvertedAtUtc!.Value).ToListAsync(ct);
        var conversions = conversionDates.GroupBy(DayOf).ToDictionary(g => g.Key, g => g.Count());

        var commissionRows = await db.Set<AffiliateCommission>().AsNoTracking()
            .Where(c => c.AffiliateId == userId && c.CreatedAtUtc >= sinceUtc)
            .Select(c => new { c.CreatedAtUtc, c.Amount }).ToListAsync(ct);
        // Commission amounts are summed per creation day.
        var commissions = commissionRows.GroupBy(e => DayOf(e.CreatedAtUtc)).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));

        return new AffiliateStatsDto(clicks, referrals, conversions, commissions);
    }

    public async Task<PagedResult<AffiliateCustomerHitDto>> GetCustomerHitsAsync(Guid userId, AffiliateCustomerHitQuery query, CancellationToken ct)
    {
        // Referred user ids for this affiliate; every later query is restricted to them.
        var self = await db.Set<AffiliateReferral>()
            .Where(r => r.AffiliateId == userId)
            .Select(r => r.ReferredUserId).ToArrayAsync(ct);
        // A missing Subscriptions row is valid (never an invisible customer).
        var accessible = await db.Users.AsNoTracking().Where(u => self.Contains(u.Id) && !u.DeletedAtUtc.HasValue)
            .Select(u => new AccountIdentityDto(u.Id, u.Email, u.Name, "", null, null))
            .ToListAsync(ct);

        // All subscriptions of those users, shaped to the few fields the rows need.
        var subs = await db.Subscriptions.AsNoTracking().Where(s => self.Contains(s.UserId))
            .Select(s => new { s.Id, OwnerUserId = s.UserId, s.Status, PlanName = s.ProductCode })
            .ToListAsync(ct);
        var subIds = subs.Select(s => s.Id).ToArray();
        // Paid payments are grouped per subscription into a total and a count.
        var paid = await db.Payments.AsNoTracking().Where(p => p.Status == PaymentStatus.Paid && subIds.Contains(p.SubscriptionId))
            .GroupBy(p => p.SubscriptionId)
            .Select(g => new { SubscriptionId = g.Key, Total = g.Sum(p => p.Amount), Count = g.Count() })
            .ToDictionaryAsync(x => x.SubscriptionId, x => (x.Total, x.Count), ct);
        // Per referred user, the referral's AffiliateId and the Name of the Affiliate row with
        // that Id.
        var referralCodes = await db.Set<AffiliateReferral>().AsNoTracking()
            .Where(r => r.AffiliateId == userId && self.Contains(r.ReferredUserId))
            .Select(r => new { r.ReferredUserId, r.AffiliateId, Name = db.Set<Affiliate>().Where(a => a.Id == r.AffiliateId).Select(a => a.Name).FirstOrDefault() })
            .ToDictionaryAsync(x => x.ReferredUserId, x => x, ct);
        var businesses = await db.Businesses.AsNoTracking()
            .Where(b => self.Contains(b.OwnerUserId))
            .Select(b => new { b.OwnerUserId, b.Name, b.CreatedAtUtc }).ToListAsync(ct);
        // When an owner has several businesses, the oldest by CreatedAtUtc supplies the name.
        var businessByOwner = businesses.GroupBy(b => b.OwnerUserId).ToDictionary(g => g.Key, g => g.OrderBy(x => x.CreatedAtUtc).First().Name);
        var subs2 = subs.GroupBy(s => s.OwnerUserId).ToDictionary(g => g.Key, g => g.First());

        var rows = new List<AffiliateCustomerHitDto>();
        foreach (var account in accessible)
        {
            subs2.TryGetValue(account.UserId, out var sub);
            // A user without a subscription, or without paid payments, gets Total 0 and Count 0.
            var stats = sub is null ? (Total: 0m, Count: 0) : paid.GetValueOrDefault(sub.Id);
            referralCodes.TryGetValue(account.UserId, out var referral);
            rows.Add(new AffiliateCustomerHitDto(
                account.UserId,
                account.Email,
                account.Name,
                businessByOwner.GetValueOrDefault(account.UserId),
                sub?.Status,
                sub?.PlanName,
                Math.Round(stats.Total, 2),
                stats.Count,
                referral?.AffiliateId,
                referral?.Name,
                false
            ));
        }

        // Rows are built for every accessible user and then paged by ReferralStats.PageRows.
        return ReferralStats.PageRows(rows, query);
    }

    /// <summary>
    /// A null userId returns commissions across all affiliates. The list is capped at the newest
    /// 100 and returned with the configured minimum payout, which is 50 when unset.
    /// </summary>
    public async Task<AffiliateCommissionsDto> GetMyCommissionsAsync(Guid? userId, CancellationToken ct)
    {
        var query = db.Set<AffiliateCommission>().AsQueryable();
        if (userId is not null)
            query = query.Where(c => c.AffiliateId == userId);

        var commissions = await query.OrderByDescending(c => c.CreatedAtUtc).Take(100).ToListAsync(ct);
        var minPayout = (await GetSettingsAsync(ct)).MinPayout;
        var now = DateTimeOffset.UtcNow;
        var data = new List<AffiliateCommissionDto>();
        // Each commission row costs two extra user lookups, for the affiliate name and the
        // customer email; missing users map to "".
        foreach (var c in commissions)
        {
            var affiliateName = await db.Users.Where(u => u.Id == c.AffiliateId).Select(u => u.Name).FirstOrDefaultAsync(ct) ?? "";
            var customerEmail = await db.Users.Where(u => u.Id == c.CustomerUserId).Select(u => u.Email).FirstOrDefaultAsync(ct) ?? "";
            data.Add(MapCommission(c, affiliateName, customerEmail, now));
        }
        return new AffiliateCommissionsDto(data, minPayout);
    }

    public async Task<PagedResult<AffiliateCommissionDto>> GetAllCommissionsAsync(CommissionQuery q, CancellationToken ct)
    {
        var query = db.Set<AffiliateCommission>().AsQueryable();
        if (q.AffiliateId is { } a) query = query.Where(c => c.AffiliateId == a);
        // The total is counted before paging. Page 3 with PageSize 20 skips 40 rows and takes 20.
        var total = await query.CountAsync(ct);
        var commissions = await query.OrderByDescending(c => c.CreatedAtUtc).Skip((q.Page - 1) * q.PageSize).Take(q.PageSize).ToListAsync(ct);

        var now = DateTimeOffset.UtcNow;
        var data = new List<AffiliateCommissionDto>();
        foreach (var c in commissions)
        {
            var affiliateName = await db.Users.Where(u => u.Id == c.AffiliateId).Select(u => u.Name).FirstOrDefaultAsync(ct) ?? "";
            var customerEmail = await db.Users.Where(u => u.Id == c.CustomerUserId).Select(u => u.Email).FirstOrDefaultAsync(ct) ?? "";
            data.Add(MapCommission(c, affiliateName, customerEmail, now));
        }
        return new PagedResult<AffiliateCommissionDto>(data, total, q.Page, q.PageSize);
    }

    public async Task<IReadOnlyList<AffiliateLeaderRowDto>> GetLeaderBoardAsync(LeaderBoardQuery q, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Starts from per-affiliate totals keyed by AffiliateId, then overlays click counts,
        // optionally limited to the last QueueWorkHours hours.
        var totals = (await GetTotalsAsync(null, ct)).ToDictionary(t => t.AffiliateId);
        var clicks = db.Set<AffiliateClick>().AsQueryable();
        if (q.QueueWorkHours is { } hours) clicks = clicks.Where(c => c.CreatedAtUtc >= now.AddHours(-hours));
        var clickRows = await clicks.GroupBy(c => c.AffiliateId).Select(g => new { AffiliateId = g.Key, Clicks = g.Count() }).ToDictionaryAsync(x => x.AffiliateId, x => x.Clicks, ct);
        // An affiliate with clicks but no totals entry gets a default entry carrying its id and
        // click count.
        foreach (var kv in clickRows)
            totals[kv.Key] = (totals.TryGetValue(kv.Key, out var t) ? t : default) with { AffiliateId = kv.Key, Clicks = kv.Value };

        var metric = q.SortKey.ToLowerInvariant();
        // The sort key is matched case-insensitively. "clicks" only applies when a click window is
        // set; it and any unknown key otherwise sort by Earned.
        var ordered = totals.Values.OrderByDescending(t => metric switch { "conversionrate" => Rate(t.Converted, t.Referrals), "revenue" => t.Revenue, "earnings" => t.Earned, "clicks" when q.QueueWorkHours is not null => t.Clicks, "referrals" => t.Referrals, _ => t.Earned }).ToList();
        var top = ordered.Take(q.Top).ToList();
        var ids = top.Select(t => t.AffiliateId).ToArray();
        // Referral total and converted counts are queried only for the Top affiliates kept.
        var refCounts = await db.Set<AffiliateReferral>().Where(r => ids.Contains(r.AffiliateId)).GroupBy(r => r.AffiliateId).Select(g => new { AffiliateId = g.Key, Total = g.Count(), Converted = g.Count(r => r.ConvertedAtUtc != null) }).ToDictionaryAsync(x => x.AffiliateId, x => x, ct);
        var names = await db.Set<Affiliate>().Where(a => ids.Contains(a.Id)).Select(a => new { a.Id, a.Name }).ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        return top.Select(t =>
        {
            var r = refCounts.GetValueOrDefault(t.AffiliateId);
            // Affiliates without an Affiliate row show "—". Revenue and Earned are rounded to two
            // decimals.
            return new AffiliateLeaderRowDto(t.AffiliateId, names.GetValueOrDefault(t.AffiliateId) ?? "—", r?.Total ?? 0, r?.Converted ?? 0, Math.Round(t.Revenue, 2), Math.Round(t.Earned, 2));
        }).ToList();
    }

    public async Task<AffiliateResolveResultDto> ResolveCouponAsync(string? code, Guid? userId, CancellationToken ct)
    {
        // Reports whether a code exists and its display status. Matching is an exact Code or
        // DisplayCode after trim and upper-case, with no canonical or case-insensitive fallback.
        if (string.IsNullOrWhiteSpace(code))
            return new AffiliateResolveResultDto(false, null);

        var normalized = code.Trim().ToUpperInvariant();
        var coupon = await db.Set<Coupon>()
            .FirstOrDefaultAsync(c => c.Code == normalized || c.DisplayCode == normalized, ct);

        if (coupon is null)
            return new AffiliateResolveResultDto(false, null);

        // Report the authoritative coupon status (including expiry) using the same evaluator the
        // redeem path uses.
        var now = DateTimeOffset.UtcNow;
        var redeemed = await RedemptionCountsAsync(coupon.Id, ct);
        // The status comes from CouponRedemptionRules.DisplayStatus with the redeemed-usage count,
        // the same evaluator used when redeeming.
        var status = CouponRedemptionRules.DisplayStatus(coupon, now, redeemed);
        return new AffiliateResolveResultDto(true, status.ToString());
    }

    public async Task ValidateCouponAsync(string? code, Guid? userId, CancellationToken ct)
    {
        // Only an unknown code throws. A matched code passes whatever its status, including an
        // expired one.
        var result = await ResolveCouponAsync(code, userId, ct);
        if (!result.Found)
            throw new AffiliateException("coupon_invalid", "This code could not be recognized.");
    }

    // ─────────────────────────── Internals ───────────────────────────

    /// <summary>The affiliate's own latest subscription is the program window the referred user saw.</summary>
    private sealed record FundingInfo(decimal UnitPrice, decimal InstallmentPrice, decimal TrialDays, bool Managed = false, string? ProductCode = null, string? BusinessSlug = null);

    /// <summary>Per-subscription program terms (program version + manual adjustments) merged with settings.</summary>
    private async Task<EffectiveProgram> GetEffectiveProgramAsync(Guid subscriptionId, Guid affiliateUserId, FundingInfo? funding, CancellationToken ct)
    {
        // A per-user constraint row overrides program terms and settings field by field.
        var constraints = await db.AffiliateProgramConstraints.FirstOrDefaultAsync(c => c.ConstraintSubjectUserId == affiliateUserId, ct);
        // A forced fixed amount returns immediately: the program is enabled unless the override
        // says otherwise, and the flat amount is MinimumFlatAmount, or 0 when unset.
        if (constraints?.ForceFixedAmount == true)
            return new EffectiveProgram(constraints.ProgramOverrideEnabled ?? true, 0m, CommissionMode.FlatAmount, constraints.MinimumFlatAmount ?? 0m, 0m, 0m, constraints.MinimumFlatAmount ?? 0m);
        // A missing Subscriptions row still sizes compensation from the constraint, the same way the
        // hit-ledger reads do.
        var program = await db.AffiliateProgramTerms.FirstOrDefaultAsync(t => t.AffiliateSubscriptionId == subscriptionId, ct);
        // Precedence for enabled and mode is constraint, then subscription terms, then a default
        // (disabled, Percent).
        var enabled = constraints?.ProgramOverrideEnabled ?? program?.Enabled ?? false;
        var mode = constraints?.CommissionMode ?? program?.CommissionMode ?? CommissionMode.Percent;
        // Flat constraints win; a percentage program keeps its percent rate even if a minimum flat
        // amount is stored on the record for when the operator flips the mode.
        decimal rate = 0m;
        decimal flat = 0m;
        // The flat amount comes from the constraint minimum, then the terms, then 0. Managed
        // funding zeroes it.
        if (mode == CommissionMode.FlatAmount)
        {
            flat = constraints?.MinimumFlatAmount ?? program?.FlatAmount ?? 0m;
            if (funding is { Managed: true })
                flat = 0m;
        }
        else
        {
            // Without a constraint minimum, the rate is the settings percent as a fraction, capped
            // by the maximum. For example, a 10% setting and a 0.08 cap give 0.08.
            rate = constraints?.MinimumCommissionRate ?? Math.Min(await GetProgramRatePercentAsync(ct) / 100m, await GetMaxCommissionRateAsync(ct));
        }

        // The base offer is the higher of the unit and installment prices, so unit 20 and
        // installment 25 give 25. EnsureGrantCouponsAsync instead prefers the installment price
        // whenever it is positive.
        var baseOffer = funding is null ? 0m : USD(funding.UnitPrice);
        if (funding is { InstallmentPrice: > 0m })
            baseOffer = Math.Max(baseOffer, USD(funding.InstallmentPrice));
        var discountCap = CouponGenerator.MaxDiscountFor(baseOffer, mode == CommissionMode.FlatAmount ? flat : rate, mode);
        // Reported percent is always the whole program, matching the billing clamp.
        var percent = mode == CommissionMode.FlatAmount || baseOffer < CouponResolver.MinimumBaseOfferForPercentCommissions
            ? 100m
            : program is null
                ? CouponGenerator.ProgramOnlyPercentOff
                : CouponGenerator.ProgramOnlyPercentOff;
        // The minimum reward is the flat amount, or baseOffer × rate; for example 25 × 0.1 = 2.5.
        decimal minReward = mode == CommissionMode.FlatAmount ? flat : baseOffer * rate;
        // In flat mode nothing is exposed. In percent mode this converts the reported percent into
        // an amount of the base offer.
        var exposedPercent = mode == CommissionMode.FlatAmount ? 0m : baseOffer * percent / 100m;
        // Terms without a ProgramVersion, or no terms at all, count as version 1.
        return new EffectiveProgram(enabled, rate, mode, flat, percent, discountCap, minReward, program?.ProgramVersion ?? 1, exposedPercent);
    }

    /// <summary>Active Direct coupons only; real promo codes keep their own post-pause lifetime.</summary>
    private static bool IsActiveProgramCode(Coupon coupon, EffectiveProgram program) =>
        !coupon.AutoGenerated
        || AffiliateProgramVersion.Of(coupon.ProgramVersion) == (uint)program.ProgramVersion && (
            program.CommissionMode == CommissionMode.FlatAmount
            ? coupon.FixedCommissionAmount >= program.MinimumPayout
            : coupon.ProgramOnlyPercentOff > .05m);
    /// <summary>The owner's live auto-generated coupon together with its newest order.
    /// <see cref="ActiveCommissionWindowAsync"/> decides whether a conversion inside it still earns.</summary>
    private (BusinessPlatform.Domain.Subscriptions.Coupon Coupon, BusinessPlatform.Domain.Subscriptions.CouponRedemption? Order, decimal RateUsed) AutoCoupon(Guid ownerUserId)
    {
        // Uses synchronous queries and a single "now" for both the start and expiry bounds; null
        // bounds are open.
        var now = DateTimeOffset.UtcNow;
        var coupon = db.Coupons.FirstOrDefault(c => c.OwnerUserId == ownerUserId && c.AutoGenerated && c.IsActive
                                                    && (c.StartAtUtc == null || now >= c.StartAtUtc)
                                                    && (c.ExpirationAtUtc == null || now < c.ExpirationAtUtc));
        // Without a live auto coupon, the tuple holds a null-forgiven coupon, so callers must
        // pattern-check Coupon before use.
        if (coupon is null)
            return (null!, null, 0m);
        // The newest order is the latest redemption by this coupon's ReferredUserId, read past
        // query filters. RateUsed comes from RewardPercentFor.
        return (coupon, db.CouponRedemptions.AsNoTracking().IgnoreQueryFilters().Where(o => o.CouponId == coupon.Id && o.CustomerUserId == coupon.ReferredUserId).OrderByDescending(o => o.CreatedAtUtc).FirstOrDefault(), CouponGenerator.RewardPercentFor(coupon, coupon.CommissionRate));
    }

    /// <summary>The newest order still accruing this owner's commission: while any affiliate coupon is
    /// live for the owner, orders stay creditable after a pause, cancellation, or non-payment.</summary>
    private async Task<(BusinessPlatform.Domain.Subscriptions.CouponRedemption Order, decimal RateUsed)?> ActiveCommissionWindowAsync(Guid ownerUserId)
    {
        var auto = AutoCoupon(ownerUserId);
        // The live coupon's newest order is used unless it was refunded.
        if (auto.Coupon is { } ac && auto.Order is not null && auto.Order.SaleState != CouponResolver.OutcomeRefunded)
            return (auto.Order, CouponGenerator.RewardPercentFor(ac, ac.CommissionRate));
        var codes = await db.Coupons.Where(c => c.OwnerUserId == ownerUserId && c.AutoGenerated).Select(c => c.Id).ToArrayAsync();
        return await db.CouponRedemptions.AsNoTracking().IgnoreQueryFilters()
            .Where(o => codes.Contains(o.CouponId))
            .OrderByDescending(o => o.CreatedAtUtc).Select(o => new ValueTuple<BusinessPlatform.Domain.Subscriptions.CouponRedemption, decimal>(o, 0m)).FirstOrDefaultAsync();
    }
}
