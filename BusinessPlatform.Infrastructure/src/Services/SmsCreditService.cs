/*
 * Keeps one SMS wallet row per account owner with two pools: a plan allowance that lapses at its
 * period end, and bought credits that lapse at their own expiry. Reads use untracked EF queries,
 * and every balance change is a single SQL UPDATE on sms_wallets whose CASE and WHERE clauses
 * treat a lapsed pool as zero at call time, so nothing has to clear it first. Grants, purchases
 * and adjustments call EnsureWalletAsync so the row exists, then update it, then WriteEntryAsync
 * reads the new total and saves a ledger entry. Debits and refunds write no ledger entry. Settings
 * come from platform setting rows, cached under one key with fallbacks for missing or non-positive
 * values.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// SMS credit: plan allowances that reset each period, saleable credits that last a
/// while, and a ledger of every movement. Every debit is one atomic statement.
/// </summary>
public sealed class SmsCreditService : ISmsCreditService
{
    /// <summary>
    /// Bought credits expiring within this many days of now set PurchaseExpiringSoon in the
    /// balance.
    /// </summary>
    private const int ExpiryWarningDays = 7;

    /// <summary>
    /// Key for the SmsSettings record built by GetSettingsAsync; with SettingsTtl, a changed
    /// platform setting can take up to five minutes to appear here.
    /// </summary>
    internal const string SettingsCacheKey = "sms:settings";

    private static readonly TimeSpan SettingsTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Snapshot of the SMS platform settings, each already resolved to its fallback when missing or
    /// invalid.
    /// </summary>
    internal sealed record SmsSettings(
        decimal DefaultRate,
        int LowBalanceThreshold,
        int MinTopUpCredits,
        int PurchaseValidityDays,
        string ValidityTiersText)
    {
        /// <summary>
        /// Parsed again on every access rather than stored, so each read of ValidityTiers goes back
        /// through SmsValidity.Parse.
        /// </summary>
        public IReadOnlyList<(int MinCredits, int Days)> ValidityTiers =>
            SmsValidity.Parse(ValidityTiersText);
    }

    private readonly AppDbContext _db;
    private readonly ICacheService _cache;
    private readonly IEntitlementService _entitlements;
    private readonly ISmsSender _gateway;
    private readonly ILogger<SmsCreditService> _log;

    public SmsCreditService(
        AppDbContext db,
        ICacheService cache,
        IEntitlementService entitlements,
        ISmsSender gateway,
        ILogger<SmsCreditService> log)
    {
        _db = db;
        _cache = cache;
        _entitlements = entitlements;
        _gateway = gateway;
        _log = log;
    }

    public async Task<SmsBalanceDto> GetBalanceAsync(Guid userId, CancellationToken ct)
    {
        // The wallet is keyed by the owner id returned here, not by the caller's own id.
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(userId, ct);
        var s = await GetSettingsAsync(ct);
        // w is null when the owner has no wallet row, and every figure below then falls back to
        // zero.
        var w = await _db.SmsWallets.AsNoTracking()
            .Where(x => x.OwnerUserId == ownerId)
            .Select(x => new { x.IncludedGrant, x.IncludedRemaining, x.PurchasedRemaining,
                x.LifetimeUsed, x.PeriodEndUtc, x.PurchasedExpiresAtUtc })
            .FirstOrDefaultAsync(ct);
        var rate = await GetRateAsync(ownerId, ct);

        var now = DateTimeOffset.UtcNow;
        // Applies the same lapse rule as the debit SQL: a pool whose end time is at or before now
        // counts as zero even if the row still holds credits. For example, PeriodEndUtc an hour
        // ago with IncludedRemaining 40 gives included 0.
        var included = w is null || (w.PeriodEndUtc is { } pe && pe <= now)
            ? 0 : w.IncludedRemaining;
        var purchased = w is null || (w.PurchasedExpiresAtUtc is { } pex && pex <= now)
            ? 0 : w.PurchasedRemaining;

        // The expiry date is shown only while usable bought credits remain. With 50 bought credits
        // expiring in 3 days PurchaseExpiringSoon is true; at 10 days away it is false.
        return new SmsBalanceDto(
            IncludedGrant: w?.IncludedGrant ?? 0,
            IncludedRemaining: included,
            PurchasedRemaining: purchased,
            Balance: included + purchased,
            LifetimeUsed: w?.LifetimeUsed ?? 0,
            PeriodEndUtc: w?.PeriodEndUtc,
            RatePerSms: rate,
            CurrencyCode: "BDT",
            LowBalanceThreshold: s.LowBalanceThreshold,
            GatewayReady: _gateway.IsConfigured,
            PurchasedExpiresAtUtc: purchased > 0 ? w?.PurchasedExpiresAtUtc : null,
            PurchaseValidityDays: s.PurchaseValidityDays,
            PurchaseExpiringSoon: purchased > 0
                && w?.PurchasedExpiresAtUtc is { } exp
                && exp <= now.AddDays(ExpiryWarningDays),
            PurchaseValidityTiers: SmsValidity.Format(s.ValidityTiers));
    }

    /// <summary>The account's billed rate - its plan's, else the platform default.</summary>
    public async Task<decimal> GetRateAsync(Guid ownerUserId, CancellationToken ct)
    {
        // Reads the plan rate of the first matching subscription row. No subscription gives null,
        // which falls through to the default like a rate of zero or less.
        var planRate = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.OwnerUserId == ownerUserId)
            .Select(s => s.Plan.SmsRatePerSms)
            .FirstOrDefaultAsync(ct);
        if (planRate is > 0) return planRate.Value;

        var s = await GetSettingsAsync(ct);
        return s.DefaultRate;
    }

    public async Task<IReadOnlyList<SmsCreditEntryDto>> ListEntriesAsync(
        Guid ownerUserId, int take, CancellationToken ct)
    {
        // Out-of-range requests are pulled into 1..200: 0 becomes 1 and 500 becomes 200. Results
        // come newest first by descending Id.
        take = Math.Clamp(take, 1, 200);
        return await _db.SmsCreditEntries.AsNoTracking()
            .Where(e => e.OwnerUserId == ownerUserId)
            .OrderByDescending(e => e.Id)
            .Take(take)
            .Select(e => new SmsCreditEntryDto(e.Id, e.Kind, e.Credits, e.BalanceAfter,
                e.Note, e.CreatedAtUtc))
            .ToListAsync(ct);
    }

    /// <summary>Take credits: plan allowance first, purchased after. False if short.</summary>
    public async Task<bool> TryDebitAsync(Guid ownerUserId, int credits, CancellationToken ct)
    {
        // A zero or negative request succeeds without touching the wallet. An empty owner id
        // fails.
        if (credits <= 0) return true;
        if (ownerUserId == Guid.Empty) return false;

        var now = DateTimeOffset.UtcNow;
        // The WHERE clause matches only when the usable total (lapsed pools as zero) covers the
        // request, so a short balance or a missing wallet updates nothing. SET expressions read
        // the pre-update column values, which is why the purchased branch can still use the old
        // IncludedRemaining. Allowance goes first: included 30, purchased 100, debit 50 gives
        // included 0 and purchased 100 - (50 - 30) = 80. If the period has lapsed, included drops
        // to 0 and the whole debit comes from purchased. If only the bought credits have lapsed,
        // purchased drops to 0 and the WHERE guarantees the allowance covers it all.
        var rows = await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE sms_wallets
            SET "IncludedRemaining" =
                    CASE WHEN "PeriodEndUtc" IS NOT NULL AND "PeriodEndUtc" <= {now} THEN 0
                         ELSE "IncludedRemaining" - LEAST("IncludedRemaining", {credits}) END,
                "PurchasedRemaining" =
                    CASE WHEN "PurchasedExpiresAtUtc" IS NOT NULL AND "PurchasedExpiresAtUtc" <= {now} THEN 0
                         WHEN "PeriodEndUtc" IS NOT NULL AND "PeriodEndUtc" <= {now}
                             THEN "PurchasedRemaining" - LEAST("PurchasedRemaining", {credits})
                         ELSE "PurchasedRemaining" - GREATEST({credits} - "IncludedRemaining", 0) END,
                "LifetimeUsed" = "LifetimeUsed" + {credits},
                "UpdatedAtUtc" = {now}
            WHERE "OwnerUserId" = {ownerUserId}
              AND CASE WHEN "PeriodEndUtc" IS NOT NULL AND "PeriodEndUtc" <= {now} THEN 0
                       ELSE "IncludedRemaining" END
                + CASE WHEN "PurchasedExpiresAtUtc" IS NOT NULL AND "PurchasedExpiresAtUtc" <= {now} THEN 0
                       ELSE "PurchasedRemaining" END >= {credits}
            """, ct);
        // The ON CONFLICT on OwnerUserId in EnsureWalletAsync means at most one row per owner, so
        // 1 means the debit went through.
        return rows == 1;
    }

    /// <summary>Undo a debit. The reset date is kept, so the free allowance is never topped up past its grant.</summary>
    public async Task RefundAsync(Guid ownerUserId, int credits, CancellationToken ct)
    {
        // Zero, negative or ownerless refunds do nothing. A missing wallet row is left missing.
        if (credits <= 0 || ownerUserId == Guid.Empty) return;

        var now = DateTimeOffset.UtcNow;
        // Credits refill the allowance up to IncludedGrant, and the rest goes to the bought pool.
        // With grant 100, included 30 and purchased 80, refunding 50 gives included 80 and
        // purchased 80; refunding 90 gives included 100 and purchased 80 + 90 - 70 = 100. After
        // the period has lapsed, the whole refund goes to purchased.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE sms_wallets
            SET "IncludedRemaining" =
                    CASE WHEN "PeriodEndUtc" IS NOT NULL AND "PeriodEndUtc" <= {now} THEN "IncludedRemaining"
                         ELSE LEAST("IncludedGrant", "IncludedRemaining" + {credits}) END,
                "PurchasedRemaining" =
                    CASE WHEN "PeriodEndUtc" IS NOT NULL AND "PeriodEndUtc" <= {now}
                         THEN "PurchasedRemaining" + {credits}
                         ELSE "PurchasedRemaining" + {credits}
                              - (LEAST("IncludedGrant", "IncludedRemaining" + {credits}) - "IncludedRemaining") END,
                "LifetimeUsed" = GREATEST("LifetimeUsed" - {credits}, 0),
                "UpdatedAtUtc" = {now}
            WHERE "OwnerUserId" = {ownerUserId}
            """, ct);
    }

    /// <summary>
    /// Draws only on the bought pool and leaves the plan allowance alone. It fails when that pool
    /// has lapsed or holds fewer than the requested credits.
    /// </summary>
    public async Task<bool> TryDebitPurchasedAsync(Guid ownerUserId, int credits, CancellationToken ct)
    {
        if (credits <= 0) return true;
        if (ownerUserId == Guid.Empty) return false;

        var now = DateTimeOffset.UtcNow;
        var rows = await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE sms_wallets
            SET "PurchasedRemaining" = "PurchasedRemaining" - {credits},
                "LifetimeUsed" = "LifetimeUsed" + {credits},
                "UpdatedAtUtc" = {now}
            WHERE "OwnerUserId" = {ownerUserId}
              AND ("PurchasedExpiresAtUtc" IS NULL OR "PurchasedExpiresAtUtc" > {now})
              AND "PurchasedRemaining" >= {credits}
            """, ct);
        return rows == 1;
    }

    /// <summary>
    /// Adds the credits back to the bought pool without looking at its expiry. LifetimeUsed is
    /// floored at zero.
    /// </summary>
    public async Task RefundPurchasedAsync(Guid ownerUserId, int credits, CancellationToken ct)
    {
        if (credits <= 0 || ownerUserId == Guid.Empty) return;

        var now = DateTimeOffset.UtcNow;
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE sms_wallets
            SET "PurchasedRemaining" = "PurchasedRemaining" + {credits},
                "LifetimeUsed" = GREATEST("LifetimeUsed" - {credits}, 0),
                "UpdatedAtUtc" = {now}
            WHERE "OwnerUserId" = {ownerUserId}
            """, ct);
    }

    public async Task GrantPlanCreditsAsync(Guid ownerUserId, int credits,
        DateTimeOffset periodStartUtc, DateTimeOffset periodEndUtc,
        Guid? referenceId, CancellationToken ct)
    {
        if (ownerUserId == Guid.Empty) return;
        // A negative grant is stored as a zero allowance.
        credits = Math.Max(0, credits);

        // The conditional UPDATE below needs an existing row to match.
        await EnsureWalletAsync(ownerUserId, ct);

        // The grant replaces the allowance rather than adding to it, so any unused credits from
        // the previous period are dropped. Repeating a call with the same or an earlier period
        // start matches no row. That makes repeats harmless and keeps a second ledger entry from
        // being written.
        var now = DateTimeOffset.UtcNow;
        // Advance the period only when this cycle has not been granted yet.
        var rows = await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE sms_wallets
            SET "IncludedGrant"     = {credits},
                "IncludedRemaining" = {credits},
                "PeriodStartUtc"    = {periodStartUtc},
                "PeriodEndUtc"      = {periodEndUtc},
                "UpdatedAtUtc"      = {now}
            WHERE "OwnerUserId" = {ownerUserId}
              AND ("PeriodStartUtc" IS NULL OR "PeriodStartUtc" < {periodStartUtc})
            """, ct);
        if (rows == 0) return; // already granted for this period

        await WriteEntryAsync(ownerUserId, SmsCreditKind.PlanGrant, credits, referenceId,
            $"Plan allowance for the period starting {periodStartUtc:yyyy-MM-dd}.", ct);
    }

    public async Task AddPurchasedAsync(Guid ownerUserId, int credits, Guid? referenceId,
        string? note, CancellationToken ct)
    {
        // Purchases of zero or fewer credits, or with no owner, are ignored.
        if (ownerUserId == Guid.Empty || credits <= 0) return;

        await EnsureWalletAsync(ownerUserId, ct);

        var now = DateTimeOffset.UtcNow;
        // The validity period grows with the size of the purchase, through the tiers in settings,
        // falling back to PurchaseValidityDays.
        var s = await GetSettingsAsync(ct);
        // Bigger top-ups are honoured for longer.
        var validUntil = now.AddDays(SmsValidity.DaysFor(credits, s.PurchaseValidityDays, s.ValidityTiers));
        // A lapsed pool is replaced by the new credits instead of being added to. Otherwise the
        // credits are added, and the expiry becomes the later of the stored date and the new one.
        // For example, 200 credits valid for 60 more days plus 500 valid for 180 days gives 700
        // valid for 180 days.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE sms_wallets
            SET "PurchasedRemaining" =
                    CASE WHEN "PurchasedExpiresAtUtc" IS NOT NULL AND "PurchasedExpiresAtUtc" <= {now}
                         THEN {credits}
                         ELSE "PurchasedRemaining" + {credits} END,
                "PurchasedExpiresAtUtc" = GREATEST(COALESCE("PurchasedExpiresAtUtc", {validUntil}), {validUntil}),
                "UpdatedAtUtc" = {now}
            WHERE "OwnerUserId" = {ownerUserId}
            """, ct);

        // The ledger note always ends with the validity date, after any caller note.
        await WriteEntryAsync(ownerUserId, SmsCreditKind.Purchase, credits, referenceId,
            string.IsNullOrWhiteSpace(note)
                ? $"Valid until {validUntil:dd MMM yyyy}."
                : $"{note} Valid until {validUntil:dd MMM yyyy}.", ct);
    }

    public async Task<Result<SmsCreditEntryDto>> AdjustAsync(
        Guid ownerUserId, int credits, string note, CancellationToken ct)
    {
        // Checks run in this order, so a zero amount is reported before a missing reason or
        // account.
        if (credits == 0)
            return Error.Validation("Enter how many credits to add or remove.");
        if (string.IsNullOrWhiteSpace(note))
            return Error.Validation("A reason is required for a manual adjustment.");
        if (ownerUserId == Guid.Empty)
            return Error.Validation("Choose an account.");

        await EnsureWalletAsync(ownerUserId, ct);

        var now = DateTimeOffset.UtcNow;
        var s = await GetSettingsAsync(ct);
        // Only used when credits are positive. A removal keeps the stored expiry.
        var addedValidUntil = now.AddDays(SmsValidity.DaysFor(credits, s.PurchaseValidityDays, s.ValidityTiers));
        // Adjustments go on, or come off, the bought pool.
        var rows = await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            UPDATE sms_wallets
            SET "PurchasedRemaining" = GREATEST("PurchasedRemaining" + {credits}, 0),
                "PurchasedExpiresAtUtc" =
                    CASE WHEN {credits} > 0
                         THEN GREATEST(COALESCE("PurchasedExpiresAtUtc", {addedValidUntil}), {addedValidUntil})
                         ELSE "PurchasedExpiresAtUtc" END,
                "UpdatedAtUtc" = {now}
            WHERE "OwnerUserId" = {ownerUserId}
            """, ct);
        // No matching row means the update found no wallet for this owner.
        if (rows == 0) return Error.NotFound("No SMS wallet for that account.");

        // Adjustments carry no reference id and store the trimmed reason. A removal larger than
        // the bought pool floors that pool at zero, but the entry still records the requested
        // amount.
        return Result.Success(await WriteEntryAsync(
            ownerUserId, SmsCreditKind.AdminAdjustment, credits, null, note.Trim(), ct));
    }

    /// <summary>
    /// Clear any wallet whose validity has lapsed. Because debits already ignore lapsed
    /// credits, this is a tidying step - and it writes an Expired entry so the ledger
    /// shows where a balance went, instead of it simply shrinking unexplained.
    /// Idempotent: the conditions exclude wallets already cleared.
    /// </summary>
    public async Task<int> ExpireLapsedCreditsAsync(CancellationToken ct)
    {
        // Both queries below use the same cutoff, so the snapshot and the clearing select the same
        // rule.
        var now = DateTimeOffset.UtcNow;

        // The remaining amounts are read before clearing because the update erases them, and the
        // ledger entries need them.
        var lapsed = await _db.SmsWallets.AsNoTracking()
            .Where(w => w.PurchasedRemaining > 0
                && w.PurchasedExpiresAtUtc != null
                && w.PurchasedExpiresAtUtc <= now)
            .Select(w => new { w.OwnerUserId, w.PurchasedRemaining, w.IncludedRemaining })
            .ToListAsync(ct);
        if (lapsed.Count == 0) return 0;

        // A bulk update straight in the database. Rows already at zero no longer match, so a
        // repeat run clears nothing.
        var cleared = await _db.SmsWallets
            .Where(w => w.PurchasedRemaining > 0
                && w.PurchasedExpiresAtUtc != null
                && w.PurchasedExpiresAtUtc <= now)
            .ExecuteUpdateAsync(s => s
                .SetProperty(w => w.PurchasedRemaining, 0)
                .SetProperty(w => w.UpdatedAtUtc, now), ct);

        // Each entry records the lost credits as a negative amount, with the raw plan allowance as
        // the balance left.
        _db.SmsCreditEntries.AddRange(lapsed.Select(w => new SmsCreditEntry
        {
            OwnerUserId = w.OwnerUserId,
            Kind = SmsCreditKind.Expiry,
            Credits = -w.PurchasedRemaining,
            BalanceAfter = w.IncludedRemaining,
            Note = "Bought credits reached the end of their validity.",
        }));
        // One save writes all the Expiry entries together.
        await _db.SaveChangesAsync(ct);

        _log.LogInformation("SMS credit expiry: cleared {Count} wallet(s).", cleared);
        return cleared;
    }

    /// <summary>
    /// Inserts an empty wallet, all counts zero and no period or expiry set. If the owner already
    /// has one, the unique OwnerUserId conflict turns the insert into a no-op, so callers can run
    /// it before every change.
    /// </summary>
    private Task EnsureWalletAsync(Guid ownerUserId, CancellationToken ct) =>
        _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO sms_wallets
                ("Id", "OwnerUserId", "IncludedGrant", "IncludedRemaining", "PurchasedRemaining",
                 "LifetimeUsed", "CreatedAtUtc", "CreatedByUserId")
            VALUES ({Guid.CreateVersion7()}, {ownerUserId}, 0, 0, 0, 0, {DateTimeOffset.UtcNow}, {Guid.Empty})
            ON CONFLICT ("OwnerUserId") DO NOTHING
            """, ct);

    /// <summary>
    /// Runs after the caller's UPDATE, so BalanceAfter is the raw sum of both pools as stored,
    /// without lapse checks, and 0 if no row exists.
    /// </summary>
    private async Task<SmsCreditEntryDto> WriteEntryAsync(
        Guid ownerUserId, SmsCreditKind kind, int credits, Guid? referenceId, string note,
        CancellationToken ct)
    {
        var balance = await _db.SmsWallets.AsNoTracking()
            .Where(w => w.OwnerUserId == ownerUserId)
            .Select(w => w.IncludedRemaining + w.PurchasedRemaining)
            .FirstOrDefaultAsync(ct);

        var entry = new SmsCreditEntry
        {
            OwnerUserId = ownerUserId,
            Kind = kind,
            Credits = credits,
            BalanceAfter = balance,
            ReferenceId = referenceId,
            Note = note,
        };
        _db.SmsCreditEntries.Add(entry);
        await _db.SaveChangesAsync(ct);

        // The format shows the sign explicitly: 500 logs as +500, -300 as -300 and 0 as 0.
        _log.LogInformation("SMS credits {Kind} {Credits:+#;-#;0} for owner {Owner}; balance now {Balance}.",
            kind, credits, ownerUserId, balance);

        // Id and CreatedAtUtc are taken after SaveChangesAsync, so they hold whatever values the
        // entity has once saved.
        return new SmsCreditEntryDto(entry.Id, entry.Kind, entry.Credits, entry.BalanceAfter,
            entry.Note, entry.CreatedAtUtc);
    }

    /// <summary>
    /// One query loads every setting whose key starts with sms. or integrations., then builds the
    /// record with a fallback for each value. The cache's own cancellation token is passed to the
    /// query.
    /// </summary>
    private Task<SmsSettings> GetSettingsAsync(CancellationToken ct) =>
        _cache.GetOrSetAsync(SettingsCacheKey, SettingsTtl, async c =>
        {
            var rows = await _db.PlatformSettings.AsNoTracking()
                .Where(s => s.Key.StartsWith("sms.") || s.Key.StartsWith("integrations."))
                .ToDictionaryAsync(s => s.Key, s => s.Value, c);

            return new SmsSettings(
                DefaultRate: ReadDecimal(rows, SmsSettingKeys.DefaultRate, 0.35m),
                LowBalanceThreshold: ReadInt(rows, "sms.low_balance_threshold", 100),
                MinTopUpCredits: ReadInt(rows, SmsSettingKeys.MinTopUpCredits, 500),
                PurchaseValidityDays: ReadInt(rows, SmsSettingKeys.PurchaseValidityDays, 180),
                ValidityTiersText: rows.TryGetValue(SmsSettingKeys.PurchaseValidityTiers, out var tiersText)
                    && !string.IsNullOrWhiteSpace(tiersText)
                        ? tiersText
                        : SmsDefaults.PurchaseValidityTiers);
        }, ct);

    /// <summary>
    /// Parses with invariant culture and any number style. Unparsable, zero or negative text falls
    /// back, so "0" yields 0.35 for the default rate.
    /// </summary>
    private static decimal ReadDecimal(IReadOnlyDictionary<string, string> rows, string key, decimal fallback) =>
        rows.TryGetValue(key, out var v) && decimal.TryParse(v, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d : fallback;

    /// <summary>
    /// Uses int.TryParse's default style and the current culture. "0", "-5" or "abc" all give the
    /// fallback.
    /// </summary>
    private static int ReadInt(IReadOnlyDictionary<string, string> rows, string key, int fallback) =>
        rows.TryGetValue(key, out var v) && int.TryParse(v, out var i) && i > 0 ? i : fallback;
}
