using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BusinessPlatform.Infrastructure.Persistence.Interceptors;

/// <summary>
/// Keeps a money account out of overdraft. It refuses a change that lowers the balance of a cash, wallet or
/// recharge account below zero, unless the business has turned on <see cref="AllowNegativeKey"/>.
/// <para/>
/// It also refuses a new payment or cashbook entry booked against a recharge SIM account. The account named by
/// <c>AppDbContext.CashFloorExemptAccountId</c> is not held to the floor.
/// </summary>
public sealed class CashFloorInterceptor : SaveChangesInterceptor
{
    private readonly IHttpContextAccessor _http;

    public CashFloorInterceptor(IHttpContextAccessor http) => _http = http;

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        var db = eventData.Context;
        if (db is not null)
        {
            // A recharge SIM holds airtime, not money, so it cannot be the tender of a payment or a cashbook entry.
            var kind = RechargeTenderAsync(db, default).GetAwaiter().GetResult();
            if (kind is not null) throw NotATender(kind);

            // Only the first account found in breach is reported. The business setting is read
            // only when there is a breach, so an ordinary save adds no query for it.
            var breach = Breach(db);
            if (breach is not null && !AllowedAsync(db, breach.BusinessId, default).GetAwaiter().GetResult())
                throw Refusal(breach);
        }
        // Both checks run before the base call. An exception thrown above stops the save before
        // anything is written.
        return base.SavingChanges(eventData, result);
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken ct = default)
    {
        var db = eventData.Context;
        if (db is not null)
        {
            // A recharge SIM holds airtime, not money, so it cannot be the tender of a payment or a cashbook entry.
            var kind = await RechargeTenderAsync(db, ct);
            if (kind is not null) throw NotATender(kind);

            var breach = Breach(db);
            if (breach is not null && !await AllowedAsync(db, breach.BusinessId, ct))
                throw Refusal(breach);
        }
        return await base.SavingChangesAsync(eventData, result, ct);
    }

    /// <summary>
    /// Returns the name of a recharge SIM account that a newly added party payment or cashbook entry is booked
    /// against, or null when there is none.
    /// </summary>
    private async Task<string?> RechargeTenderAsync(DbContext db, CancellationToken ct)
    {
        // A request that carries the replay item skips this check. Breach checks the same key, so
        // both checks are off for such a request.
        if (_http.HttpContext?.Items.ContainsKey(ReplayItem) == true) return null;

        // Only payments tied to a party count. Every added cashbook entry counts. Ids are
        // de-duplicated, so an account named twice is looked up once.
        var ids = db.ChangeTracker.Entries<Payment>()
                        .Where(e => e.State == EntityState.Added && e.Entity.PartyId.HasValue)
                        .Select(e => e.Entity.FinancialAccountId)
                    .Concat(db.ChangeTracker.Entries<CashbookEntry>()
                        .Where(e => e.State == EntityState.Added)
                        .Select(e => e.Entity.FinancialAccountId))
                    .Distinct().ToList();
        if (ids.Count == 0) return null;

        // Accounts this context already tracks are checked in memory first. The database is
        // queried only for the rest.
        var taken = db.ChangeTracker.Entries<FinancialAccount>()
                      .Where(e => ids.Contains(e.Entity.Id))
                      .Select(e => e.Entity).ToList();
        var recharge = taken.FirstOrDefault(a => a.Type == FinancialAccountType.Recharge);
        if (recharge is not null) return recharge.Name;

        // Accounts not tracked by this context are read from the database.
        var unseen = ids.Except(taken.Select(a => a.Id)).ToList();
        if (unseen.Count == 0) return null;

        // Query filters are ignored so that no global filter on FinancialAccount can hide a
        // recharge account from this lookup.
        return await db.Set<FinancialAccount>().IgnoreQueryFilters().AsNoTracking()
            .Where(a => unseen.Contains(a.Id) && a.Type == FinancialAccountType.Recharge)
            .Select(a => a.Name)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>"'X' is a recharge SIM balance — it cannot take or make a payment or an expense."</summary>
    private static BusinessRuleException NotATender(string name) => new(
        $"'{name}' একটি রিচার্জ সিমের ব্যালেন্স, এটি দিয়ে বিল, পেমেন্ট বা খরচ লেখা যায় না। ক্যাশ, ব্যাংক বা মোবাইল ওয়ালেট বেছে নিন। " +
        $"'{name}' is a recharge SIM balance and cannot take or make a payment or an expense. Pick cash, a bank or a mobile wallet.");

    /// <summary>The money account this change would drive further below zero, if any.</summary>
    private FinancialAccount? Breach(DbContext db)
    {
        if (_http.HttpContext?.Items.ContainsKey(ReplayItem) == true) return null;

        foreach (var e in db.ChangeTracker.Entries<FinancialAccount>())
        {
            var a = e.Entity;
            // Only these account types are held to the floor.
            if (a.Type is not (FinancialAccountType.Cash or FinancialAccountType.MobileWallet or FinancialAccountType.Recharge))
                continue;
            // An account at zero or above never breaches.
            if (a.CurrentBalance >= 0) continue;
            // The exempt id applies only to an AppDbContext. Any other context gets no exemption.
            if (db is AppDbContext k && k.CashFloorExemptAccountId == a.Id) continue;
            // Only modified rows are compared. An account added with a negative balance has no
            // original value and is not checked here.
            if (e.State != EntityState.Modified) continue;

            // Only a fall in the balance counts, so an account that is already overdrawn can still be corrected upward.
            if (a.CurrentBalance < e.Property(x => x.CurrentBalance).OriginalValue) return a;
        }
        return null;
    }

    private static async Task<bool> AllowedAsync(DbContext db, Guid businessId, CancellationToken ct)
    {
        var raw = await db.Set<BusinessSetting>().IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.BusinessId == businessId && s.Key == AllowNegativeKey)
            .Select(s => s.Value).FirstOrDefaultAsync(ct);
        // A missing setting or a value bool.TryParse cannot read keeps the floor on. The parse
        // ignores case, so "True" and "true" both turn the floor off.
        return bool.TryParse(raw, out var on) && on;
    }

    /// <summary>"Not enough money in 'X' — ৳Y more is needed. Pay from another account, or first record the owner's money or opening cash."</summary>
    private static BusinessRuleException Refusal(FinancialAccount a)
    {
        // The shortfall is the balance with its sign flipped. For example, -1234.5 prints as
        // "1,234.5", and -200 prints as "200".
        var more = (-a.CurrentBalance).ToString("#,0.##");
        return new BusinessRuleException(
            $"'{a.Name}'-এ যথেষ্ট টাকা নেই — আরও ৳{more} লাগবে। অন্য অ্যাকাউন্ট থেকে দিন, অথবা আগে মালিকের টাকা / শুরুর ক্যাশ যোগ করুন। " +
            $"Not enough money in '{a.Name}': ৳{more} more is needed. Pay from another account, or first record the owner's money or opening cash.");
    }

    /// <summary>The business-setting key that turns the floor off for a business.</summary>
    public const string AllowNegativeKey = "cash.allowNegative";

    /// <summary>
    /// The <c>HttpContext.Items</c> key that, while present for a request being replayed, turns off both checks.
    /// </summary>
    public const string ReplayItem = "bisnesy.desktop-replay";
}
