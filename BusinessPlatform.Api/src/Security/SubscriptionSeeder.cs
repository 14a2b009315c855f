using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Security;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;
using Npgsql;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Seeds the subscription catalogue (<see cref="PlatformPlans"/>) idempotently at startup, and
/// applies any <b>new</b> plan defaults a release introduces exactly once per database.
/// Run as a one-shot <see cref="IHostedService"/> under a single-instance lock.
/// </summary>
public sealed class SubscriptionSeeder : IHostedService
{
  private readonly IServiceScopeFactory _scopes;
  private readonly NpgsqlDataSource _db;
  private readonly ILogger<SubscriptionSeeder> _log;

  public SubscriptionSeeder(IServiceScopeFactory scopes, NpgsqlDataSource db, ILogger<SubscriptionSeeder> log)
  { _scopes = scopes; _db = db; _log = log; }

  /// <summary>
  /// StartAsync hands the whole seed to ClusterLock, so only one instance runs it. The host awaits
  /// that task, so startup waits on seeding.
  /// </summary>
  public Task StartAsync(CancellationToken ct) => ClusterLock.RunAsync(_db, nameof(SubscriptionSeeder), SeedAsync, ct);

  private async Task SeedAsync(CancellationToken ct)
  {
    // Each step saves on its own. A failure part-way leaves the earlier steps committed, and the
    // next start resumes from their flags.
    try
    {
      using var scope = _scopes.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
      // Plans come first because the feature backfills, the popular marker and the SMS allowance
      // all edit plan rows this call creates on a fresh database.
      await SeedPlansAsync(db, ct);
      // This must run before the wallet step, because that step reads sms.trial_credits, which is
      // seeded here.
      await SeedPaymentSettingsAsync(db, ct);          // one-time defaults — admin changes win
      await SeedSmsWalletsOnceAsync(                   // one-time SMS wallet per real subscription
          db, scope.ServiceProvider.GetRequiredService<ISmsCreditService>(), ct);
    }
    catch (Exception ex)
    {
      // The error is logged and not rethrown, so a seeding failure never stops the service from
      // starting.
      _log.LogError(ex, "Subscription seeding failed.");
    }
  }

  public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

  private async Task SeedPlansAsync(AppDbContext db, CancellationToken ct)
  {
    // Codes are compared ignoring case, so a stored "Growth" counts as the catalogue's "growth"
    // and no duplicate plan is added.
    var existing = (await db.Plans.Select(p => p.Code).ToListAsync(ct))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    var now = DateTimeOffset.UtcNow;
    var added = 0;

    foreach (var spec in PlatformPlans.All)
    {
      // Existing plans are skipped entirely, so catalogue changes to prices or limits never reach
      // a plan that is already stored.
      if (existing.Contains(spec.Code)) continue;
      var plan = new Plan
      {
        Code = spec.Code,
        Name = spec.Name,
        Description = spec.Description,
        PriceMonthly = spec.PriceMonthly,
        PriceYearly = spec.PriceYearly,
        PriceQuarterly = spec.PriceQuarterly,
        PriceHalfYearly = spec.PriceHalfYearly,
        CurrencyCode = "BDT",
        MaxBusinesses = spec.MaxBusinesses,
        MaxUsers = spec.MaxUsers,
        MaxDevices = spec.MaxDevices,
        SubscriptionDesktopDevices = spec.SubscriptionDesktopDevices,
        SubscriptionMobileDevices = spec.SubscriptionMobileDevices,
        MaxBranches = spec.MaxBranches,
        MaxCounters = spec.MaxCounters,
        MaxWarehouses = spec.MaxWarehouses,
        PriceDesktopLifetime = spec.DesktopLifetime,
        PriceDesktopLifetimeList = spec.DesktopLifetimeList,
        PriceDesktopCloudYearly = spec.DesktopCloudYearly,
        DesktopDevices = spec.DesktopDevices,
        PriceMobileLifetime = spec.MobileLifetime,
        PriceMobileLifetimeList = spec.MobileLifetimeList,
        PriceComboLifetime = spec.ComboLifetime,
        PriceComboLifetimeList = spec.ComboLifetimeList,
        TrialDays = spec.TrialDays,
        SmsIncludedMonthly = spec.SmsIncludedMonthly,
        DisplayOrder = spec.DisplayOrder,
        IsActive = true,
        IsPublic = true,
        CreatedAtUtc = now
      };
      if (PlatformFeatures.DefaultMatrix.TryGetValue(spec.Code, out var keys))
      {
        foreach (var key in keys)
          plan.Features.Add(new PlanFeature { PlanId = plan.Id, FeatureKey = key, Enabled = true, CreatedAtUtc = now });
      }
      db.Plans.Add(plan);
      added++;
    }
    // All new plans and their feature rows are written in one save. Nothing is written when every
    // code already exists.
    if (added > 0)
    {
      await db.SaveChangesAsync(ct);
      _log.LogInformation("Subscription seeding: created {Count} plan(s).", added);
    }

    // Ensure the per-account limits are never zero, even on plans seeded before these columns
    // existed (an EF-added column defaults to 0, which would hard-lock the limit at 0 = Free).
    var zeroLimits = await db.Plans
        .Where(p => p.MaxBranches == 0 || p.MaxCounters == 0 || p.MaxWarehouses == 0)
        .ToListAsync(ct);
    foreach (var p in zeroLimits)
    {
      // A stored plan with no catalogue entry has no defaults, so each zero limit falls back to 1.
      var d = PlatformPlans.All.FirstOrDefault(s => string.Equals(s.Code, p.Code, StringComparison.OrdinalIgnoreCase));
      if (p.MaxBranches == 0) p.MaxBranches = d?.MaxBranches ?? 1;
      if (p.MaxCounters == 0) p.MaxCounters = d?.MaxCounters ?? 1;
      if (p.MaxWarehouses == 0) p.MaxWarehouses = d?.MaxWarehouses ?? 1;
    }
    // Only limits that are exactly 0 are replaced, so any non-zero value an admin set is kept.
    if (zeroLimits.Count > 0) await db.SaveChangesAsync(ct);

    // ── One-time feature backfills ────────────────────────────────────────
    // Plans are seeded once and then owned by the admin, but a release can introduce a new
    // feature key. Each backfill records a flag so a superadmin who later withdraws that
    // feature is never silently re-granted on a restart.
    await BackfillFeatureOnceAsync(db, "policies", ct);
    // Each key has its own flag, so adding a key to this list backfills only that key once, on the
    // next start.
    await BackfillFeatureOnceAsync(db, "combo", ct);
    await BackfillFeatureOnceAsync(db, "membership", ct);
    await BackfillFeatureOnceAsync(db, "report_loyalty", ct);
    await BackfillFeatureOnceAsync(db, "sales_channels", ct);
    await BackfillFeatureOnceAsync(db, "transactions", ct);
    await BackfillFeatureOnceAsync(db, "import_data", ct);
    await BackfillFeatureOnceAsync(db, "reminders", ct);
    await BackfillFeatureOnceAsync(db, "design_studio", ct);
    await BackfillFeatureOnceAsync(db, "photo_studio", ct);
    await BackfillFeatureOnceAsync(db, "sms", ct);
    await BackfillFeatureOnceAsync(db, "sales_coupons", ct);
    await BackfillFeatureOnceAsync(db, "customer_links", ct);
    await BackfillFeatureOnceAsync(db, "cash_drawers", ct);
    // This backfill must stay before MoveOnlineStoreToProOnceAsync. The move then sees any rows
    // just added here, and it keeps them only on tiers whose matrix carries the key.
    await BackfillFeatureOnceAsync(db, "online_store", ct);
    await BackfillFeatureOnceAsync(db, "f_commerce", ct);
    await BackfillFeatureOnceAsync(db, "courier_api", ct);
    await BackfillFeatureOnceAsync(db, "emi_sales", ct);
    await BackfillFeatureOnceAsync(db, "counters", ct);
    await BackfillFeatureOnceAsync(db, "branches", ct);
    await BackfillFeatureOnceAsync(db, "profit_planner", ct);
    await BackfillFeatureOnceAsync(db, "sms_instant", ct);
    await BackfillFeatureOnceAsync(db, "drive_backup", ct);
    await MoveOnlineStoreToProOnceAsync(db, ct);

    // The branded invoice templates are Pro+ report templates: opening one is gated by
    // report.<slug> (see InvoicingController). Without these backfills a template added after
    // a plan's one-time seed would be blocked on every upgraded account.
    foreach (var key in PlatformFeatures.AllReportKeys)
      await BackfillFeatureOnceAsync(db, key, ct);

    // The barcode workflow is no longer a paid feature. These are deliberate all-plan grants,
    // so they must not re-add the retired Pro/Solo defaults to plans that were edited later.
    await EnableFeatureOnAllPlansOnceAsync(db, "barcode_advanced", "seed.feature.barcode_advanced.all-plans.applied", ct);
    // Day-End summary is available on every plan — grant it once to all plans.
    await EnableFeatureOnAllPlansOnceAsync(db, "report_day_end", "seed.feature.report_day_end.all-plans.applied", ct);
    // User Summary report is available on every plan — grant it once to all plans.
    await EnableFeatureOnAllPlansOnceAsync(db, "report_user_summary", "seed.feature.report_user_summary.all-plans.applied", ct);

    // "Most popular" highlight — default it onto Growth once, so plans that already exist gain
    // the visible marker too. An admin's later choice is never overridden on a restart.
    await SeedDefaultPopularOnceAsync(db, ct);

    // Platform SMS — a default per-cycle allowance on each paid plan, applied ONCE per database
    // so an admin having set a plan to 0 (a real, supported switch-off) is never undone.
    await SeedSmsAllowanceOnceAsync(db, ct);
  }

  /// <summary>
  /// Gives the seeded plans their platform-SMS allowance — but only where an admin has not
  /// already set one, and only on a fresh database. Flag-gated so removing or zeroing a
  /// plan's allowance later is respected rather than “healed” on the next restart.
  /// </summary>
  private async Task SeedSmsAllowanceOnceAsync(AppDbContext db, CancellationToken ct)
  {
    // Once this flag exists the step never runs again, even if every plan's allowance is 0.
    if (await db.PlatformSettings.AnyAsync(s => s.Key == "seed.plan.sms_allowance.applied", ct))
      return;

    // A plan whose allowance is already a deliberate non-zero value is left alone.
    var defaults = PlatformPlans.All.ToDictionary(p => p.Code, p => p.SmsIncludedMonthly, StringComparer.OrdinalIgnoreCase);
    // Only zero allowances are candidates. A plan with no catalogue entry, or whose default is 0,
    // stays at 0.
    var plans = await db.Plans.Where(p => p.SmsIncludedMonthly == 0).ToListAsync(ct);
    var touched = 0;
    foreach (var plan in plans)
    {
      if (defaults.TryGetValue(plan.Code, out var monthly) && monthly > 0)
      {
        plan.SmsIncludedMonthly = monthly;
        touched++;
      }
    }

    // The flag is written even when no plan was touched, so a later admin switch-off to 0 is
    // respected.
    db.PlatformSettings.Add(new PlatformSetting { Key = "seed.plan.sms_allowance.applied", Value = "true", CreatedAtUtc = DateTimeOffset.UtcNow });
    await db.SaveChangesAsync(ct);
    if (touched > 0)
      _log.LogInformation("Subscription seeding: set a default SMS allowance on {Count} plan(s).", touched);
  }

  /// <summary>
  /// Opens an SMS wallet for every real subscription that has none. Once per database —
  /// including on a database that predates the SMS ledger, which has subscriptions but no
  /// wallet rows. Without this those businesses would wrongly read as “not included”.
  /// A trialing subscription is credited the trial allowance for its trial window; a paid
  /// one is credited its plan's allowance for the current period.
  /// </summary>
  private async Task SeedSmsWalletsOnceAsync(AppDbContext db, ISmsCreditService credits, CancellationToken ct)
  {
    // This is a per-database one-shot. Wallets for subscriptions created later are not opened
    // here.
    if (await db.PlatformSettings.AnyAsync(s => s.Key == "seed.sms.wallets.applied", ct))
      return;

    // A missing, unparsable or negative setting falls back to 20. For example, "abc" or "-5" gives
    // 20, "0" gives 0, and a trial with 0 credits is then skipped below.
    var trialCredits = int.TryParse(
        await db.PlatformSettings.AsNoTracking().Where(x => x.Key == "sms.trial_credits")
            .Select(x => x.Value).FirstOrDefaultAsync(ct),
        out var tc) && tc >= 0 ? tc : 20;

    // Real plans only — the internal Free plan is never SMS-billed.
    var subs = await db.Subscriptions.AsNoTracking()
        .Where(x => x.Status == SubscriptionStatus.Trialing || x.Status == SubscriptionStatus.Active)
        .Select(x => new
        {
          Id = x.Id, OwnerUserId = x.OwnerUserId, Status = x.Status, BillingCycle = x.BillingCycle,
          TrialStartUtc = x.TrialStartUtc, TrialEndUtc = x.TrialEndUtc,
          CurrentPeriodStartUtc = x.CurrentPeriodStartUtc, CurrentPeriodEndUtc = x.CurrentPeriodEndUtc,
          Allowance = x.Plan.SmsIncludedMonthly,
        })
        .ToListAsync(ct);

    var now = DateTimeOffset.UtcNow;
    var seeded = 0;
    foreach (var sub in subs)
    {
      DateTimeOffset? start;
      DateTimeOffset? end;
      int grant;
      // Only Trialing and Active subscriptions are loaded, so anything that is not Trialing here
      // is Active and uses its current billing period.
      if (sub.Status != SubscriptionStatus.Trialing)
      {
        start = sub.CurrentPeriodStartUtc;
        end = sub.CurrentPeriodEndUtc;
        // A yearly paid plan carries a whole year's allowance in one window — restoring only one
        // month's worth here would under-credit every migrated yearly subscription.
        grant = sub.Allowance * (sub.BillingCycle == BillingCycle.Yearly ? 12 : 1);
      }
      else
      {
        start = sub.TrialStartUtc;
        end = sub.TrialEndUtc;
        grant = trialCredits;
      }
      // A window that has already ended, an open-ended window, or a zero grant opens no wallet for
      // that subscription.
      if (grant <= 0 || start is null || end is null || end <= now) continue;

      // Self-heals: never grants the same window twice, even on a subscription with a
      // genuine booster top-up already in the wallet.
      await credits.GrantPlanCreditsAsync(sub.OwnerUserId, grant, start.Value, end.Value, sub.Id, ct);
      seeded++;
    }

    // The flag is written only after the loop. If a grant throws, the whole step reruns on the
    // next start, which relies on the grant not repeating a window.
    db.PlatformSettings.Add(new PlatformSetting { Key = "seed.sms.wallets.applied", Value = "true", CreatedAtUtc = DateTimeOffset.UtcNow });
    await db.SaveChangesAsync(ct);
    if (seeded > 0)
      _log.LogInformation("Subscription seeding: opened an SMS wallet for {Count} existing subscription(s).", seeded);
  }

  /// <summary>
  /// Marks the most popular plan — the default <c>growth</c> tier — once per database. Gated by
  /// a flag and guarded on "no plan is popular yet", so a plan the superadmin marked
  /// themselves is never overridden on a later restart.
  /// </summary>
  private async Task SeedDefaultPopularOnceAsync(AppDbContext db, CancellationToken ct)
  {
    if (await db.PlatformSettings.AnyAsync(s => s.Key == "seed.plan.popular.applied", ct))
      return;

    var now = DateTimeOffset.UtcNow;
    // If any plan is already popular, nothing is changed, but the flag is still written.
    if (!await db.Plans.AnyAsync(p => p.IsPopular, ct))
    {
      // The code is matched exactly as "growth". If no such plan exists, only the flag is
      // recorded.
      var grow = await db.Plans.FirstOrDefaultAsync(p => p.Code == "growth", ct);
      if (grow is not null) grow.IsPopular = true;
    }
    db.PlatformSettings.Add(new PlatformSetting { Key = "seed.plan.popular.applied", Value = "true", CreatedAtUtc = now });
    await db.SaveChangesAsync(ct);
  }

  /// <summary>
  /// Grants a newly-introduced feature to ALL plans (Free and every Solo/Pro/Business
  /// tier) exactly once per database. Unlike <c>BackfillFeatureOnceAsync</c> — which follows
  /// the <see cref="PlatformFeatures.DefaultMatrix"/> — this guarantees the feature is
  /// available on every plan, including Free. Upserts the feature row on each plan. Gated by
  /// a flag so a superadmin who later withdraws the feature is never silently re-granted it.
  /// </summary>
  private async Task EnableFeatureOnAllPlansOnceAsync(AppDbContext db, string featureKey, string flag, CancellationToken ct)
  {
    if (await db.PlatformSettings.AnyAsync(s => s.Key == flag, ct))
      return;

    var now = DateTimeOffset.UtcNow;
    // Features are loaded so that an existing row is updated rather than duplicated.
    var plans = await db.Plans.Include(p => p.Features).ToListAsync(ct);
    foreach (var p in plans)
    {
      // The key is matched ignoring case, and an existing disabled row is switched back on. This
      // is the deliberate difference from BackfillFeatureOnceAsync.
      var row = p.Features.FirstOrDefault(f => f.FeatureKey.Equals(featureKey, StringComparison.OrdinalIgnoreCase));
      if (row is null)
        p.Features.Add(new PlanFeature { PlanId = p.Id, FeatureKey = featureKey, Enabled = true, CreatedAtUtc = now });
      else
        row.Enabled = true;
    }
    db.PlatformSettings.Add(new PlatformSetting { Key = flag, Value = "true", CreatedAtUtc = now });
    await db.SaveChangesAsync(ct);
    // The count is every plan, including those that already had the feature enabled.
    _log.LogInformation("Subscription seeding: enabled '{Feature}' on {Count} plan(s).", featureKey, plans.Count);
  }

  /// <summary>
  /// Grants <paramref name="featureKey"/> to every plan the matrix marks with it, but only
  /// on plans that do not already have a feature row — it never flips an existing switch.
  /// </summary>
  private async Task BackfillFeatureOnceAsync(AppDbContext db, string featureKey, CancellationToken ct)
  {
    // The flag name is derived from the key, so renaming a key makes it backfill again under the
    // new flag.
    var flag = $"seed.feature.{featureKey}.applied";
    if (await db.PlatformSettings.AnyAsync(s => s.Key == flag, ct)) return;

    var planCodes = PlatformFeatures.DefaultMatrix
        .Where(kv => kv.Value.Contains(featureKey, StringComparer.OrdinalIgnoreCase))
        .Select(kv => kv.Key)
        .ToList();

    var plans = await db.Plans.Include(p => p.Features)
        .Where(p => planCodes.Contains(p.Code))
        .ToListAsync(ct);

    var now = DateTimeOffset.UtcNow;
    // A plan that already has a row for the key, enabled or not, is left untouched.
    foreach (var plan in plans.Where(p => !p.Features.Any(f => f.FeatureKey.Equals(featureKey, StringComparison.OrdinalIgnoreCase))))
      plan.Features.Add(new PlanFeature { PlanId = plan.Id, FeatureKey = featureKey, Enabled = true, CreatedAtUtc = now });

    db.PlatformSettings.Add(new PlatformSetting { Key = flag, Value = "true", CreatedAtUtc = now });
    await db.SaveChangesAsync(ct);
    // The count is the matching plans, not only the ones that gained a row.
    _log.LogInformation("Subscription seeding: backfilled feature '{Feature}' onto {Count} plan(s).", featureKey, plans.Count);
  }

  /// <summary>
  /// The online store is Pro-only from here on. Plans already seeded before the catalogue
  /// dropped it from lower tiers keep the feature row — the seeder never rewrites a
  /// superadmin's switches on a restart — so the move is applied exactly once per database
  /// and the row is withdrawn from every plan outside the carry-list below.
  /// </summary>
  private async Task MoveOnlineStoreToProOnceAsync(AppDbContext db, CancellationToken ct)
  {
    const string flag = "seed.feature.online_store.pro-only.applied";
    if (await db.PlatformSettings.AnyAsync(s => s.Key == flag, ct)) return;

    // Derived from the single source of truth rather than restated — every tier that
    // carries the flag now is one that should KEEP it, so a tier added later is never
    // withdrawn either, as long as its matrix carries the key.
    var shouldCarry = PlatformFeatures.DefaultMatrix
        .Where(kv => kv.Value.Contains("online_store", StringComparer.OrdinalIgnoreCase))
        .Select(kv => kv.Key).ToList();

    // Only enabled rows are read. A row that is already disabled is never counted or rewritten.
    var rows = await db.PlanFeatures
        .Where(f => f.FeatureKey == "online_store" && f.Enabled)
        .ToListAsync(ct);
    var planCodes = await db.Plans.AsNoTracking()
        .Where(p => rows.Select(r => r.PlanId).Contains(p.Id))
        .ToDictionaryAsync(p => p.Id, p => p.Code, ct);

    var switched = 0;
    foreach (var row in rows)
    {
      // A row whose plan cannot be found is also disabled.
      if (!planCodes.TryGetValue(row.PlanId, out var code) || !shouldCarry.Contains(code, StringComparer.OrdinalIgnoreCase))
      {
        row.Enabled = false;
        switched++;
      }
    }

    db.PlatformSettings.Add(new PlatformSetting { Key = flag, Value = "true", CreatedAtUtc = DateTimeOffset.UtcNow });
    await db.SaveChangesAsync(ct);
    if (switched > 0)
      _log.LogInformation("Subscription seeding: withdrew the online store from {Count} lower plan(s) — it is Pro-only now.", switched);
  }

  /// <summary>
  /// The bKash instructions visitors see at checkout, seeded on an empty settings table, plus
  /// the platform SMS configuration defaults (below).
  /// </summary>
  private async Task SeedPaymentSettingsAsync(AppDbContext db, CancellationToken ct)
  {
    var now = DateTimeOffset.UtcNow;
    if (!await db.PlatformSettings.AnyAsync(ct))
    {
      db.PlatformSettings.Add(new PlatformSetting
      {
        Key = "payment.instructions",
        Value = "Send Money to the bKash number shown above, then enter your bKash number, the amount and the Transaction ID (TrxID) below. Your plan activates once we verify the payment.",
        CreatedAtUtc = now
      });
      await db.SaveChangesAsync(ct);
    }

    // Platform SMS configuration — real settings, not copy, and each is independently
    // guarded so an existing database (that predates this block) gains whatever keys it
    // lacks without touching ones an admin has already tuned.
    await SeedSettingIfAbsentAsync(db, "sms.rate.default", 0.40m.ToString(System.Globalization.CultureInfo.InvariantCulture), now, ct);
    await SeedSettingIfAbsentAsync(db, "sms.low_balance_threshold", 50.ToString(), now, ct);
    await SeedSettingIfAbsentAsync(db, "sms.topup.min_credits", 100.ToString(), now, ct);
    await SeedSettingIfAbsentAsync(db, "sms.trial_credits", 20.ToString(), now, ct);
    await SeedSettingIfAbsentAsync(db, "sms.purchase.validity_days", 30.ToString(), now, ct);
  }

  private static async Task SeedSettingIfAbsentAsync(
      AppDbContext db, string key, string value, DateTimeOffset now, CancellationToken ct)
  {
    // An existing key is never overwritten, whatever its value, including an empty one.
    if (await db.PlatformSettings.AnyAsync(s => s.Key == key, ct)) return;
    db.PlatformSettings.Add(new PlatformSetting { Key = key, Value = value, CreatedAtUtc = now });
    // Each key is saved on its own, so a failure on a later key keeps the earlier ones.
    await db.SaveChangesAsync(ct);
  }
}
