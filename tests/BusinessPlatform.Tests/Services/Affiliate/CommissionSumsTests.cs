/*
 * Tests AffiliateService and AgentService against a PostgreSQL database made for each test. xUnit
 * builds a new instance per test, so InitializeAsync creates a database under that instance's
 * random name from the model and DisposeAsync drops it. Each test opens contexts through Db, seeds
 * rows, calls a service and checks stored rows or returned figures. NoCache sends every read to
 * the database, and Stub fills constructor dependencies with proxies that throw when called.
 */
using System.Reflection;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace BusinessPlatform.Tests.Services.Affiliate;

/// <summary>
/// Affiliate commission: the stored programme terms price the first and the recurring payment,
/// a payment accrues once, a reversal takes its commission out of every figure, and the balance
/// is matured commission less open payouts. Agent summary: which kinds are cash, float and DSR.
/// </summary>
public class CommissionSumsTests : IAsyncLifetime
{
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// Static, so every test uses the same business and customer ids, each in its own database.
    /// </summary>
    private static readonly Guid Biz = Guid.NewGuid(), Customer = Guid.NewGuid();
    private static readonly DateOnly Day = new(2025, 6, 15);
    private readonly string _name = "bp_affiliate_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Each call makes a new context scoped to Biz with a fresh random user id.
    /// </summary>
    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString).Options,
        new FixedTenantContext(Biz, Guid.NewGuid()));

    public async Task InitializeAsync()
    {
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        // EnsureCreated builds the schema from the model, without migrations.
        await db.Database.EnsureCreatedAsync();
    }

    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    [Fact]
    public async Task First_payment_and_renewal_accrue_at_their_rates_and_a_reversal_leaves_the_balance()
    {
        await using var db = Db();
        var svc = new AffiliateService(db, new NoCache(), NullLogger<AffiliateService>.Instance);
        var terms = await svc.GetSettingsAsync(default);
        // Sets 25% on a first payment, 10% on a renewal, and no hold days. The expected balance
        // has no pending commission.
        await svc.UpdateSettingsAsync(terms with { CommissionPercent = 25m, RecurringCommissionPercent = 10m, HoldDays = 0 }, default);

        var partner = new BusinessPlatform.Domain.Subscriptions.Affiliate { Name = "Karim", Status = AffiliateStatus.Approved };
        var plan = new Plan { Code = "pro", Name = "Pro" };
        var sub = new Subscription { OwnerUserId = Customer, PlanId = plan.Id };
        SubscriptionPayment Pay(decimal amount) => new() { SubscriptionId = sub.Id, PlanId = plan.Id, Amount = amount };
        // 1000 at 25% gives 250, and 555 at 10% gives 55.50.
        var (first, renewal) = (Pay(1000m), Pay(555m));
        db.AddRange(partner, plan, sub, first, renewal,
            new AffiliateReferral { AffiliateId = partner.Id, ReferredUserId = Customer, Code = "KARIM" });
        await db.SaveChangesAsync();

        await svc.AccrueForVerifiedPaymentAsync(first.Id, Customer, 1000m, "BDT", default);
        // Saved before the repeat call, so the first commission is already stored when the same
        // payment arrives again.
        await db.SaveChangesAsync();
        await svc.AccrueForVerifiedPaymentAsync(first.Id, Customer, 1000m, "BDT", default);   // delivered twice
        await svc.AccrueForVerifiedPaymentAsync(renewal.Id, Customer, 555m, "BDT", default);
        await db.SaveChangesAsync();
        // The renewal's 55.50 row stays but turns Reversed, leaving 250 accrued.
        await svc.ReverseForPaymentAsync(renewal.Id, default);
        // The requested 50 counts as withdrawn and the rejected 30 counts nowhere, so available =
        // 250 − 50 = 200.
        db.AffiliatePayouts.AddRange(
            new AffiliatePayout { AffiliateId = partner.Id, Amount = 50m, Status = PayoutStatus.Requested },
            new AffiliatePayout { AffiliateId = partner.Id, Amount = 30m, Status = PayoutStatus.Rejected });
        await db.SaveChangesAsync();

        var rows = await db.AffiliateCommissions.OrderByDescending(c => c.Amount)
            .Select(c => new { c.Amount, c.Status }).ToListAsync();
        // Only two rows exist, so the duplicate delivery added none.
        Assert.Equal([(250m, CommissionStatus.Accrued), (55.50m, CommissionStatus.Reversed)],
            rows.Select(r => (r.Amount, r.Status)));
        var balance = await svc.GetBalanceAsync(partner, await svc.GetSettingsAsync(default), default);
        Assert.Equal((250m, 200m, 0m, 50m), (balance.Lifetime, balance.Available, balance.Pending, balance.Withdrawn));
        var summary = await svc.GetAsync(partner.Id, default);
        // One referral, converted by the first payment. Claimed matches Withdrawn at 50.
        Assert.Equal((1, 1, 250m, 200m, 50m), (summary!.Referrals, summary.ConvertedReferrals,
            summary.LifetimeEarnings, summary.AvailableBalance, summary.Claimed));
    }

    [Fact]
    public async Task A_partner_suspended_through_the_partner_edit_has_their_code_switched_off()
    {
        await using var db = Db();
        var svc = new AffiliateService(db, new NoCache(), NullLogger<AffiliateService>.Instance);
        // Only the status, the last argument, varies between edits; it is null when creating.
        UpsertAffiliateInput Edit(AffiliateStatus? status) => new("Salma", "salma@shop.test", null, null, null, null, null, null,
            PayoutMethod.Bkash, null, null, null, status);
        var partner = (await svc.CreateAsync(Edit(null), default)).Value;
        // SingleAsync also requires exactly one coupon for the partner: creating made it, and the
        // edits add none.
        Task<bool> Live() => db.Coupons.Where(c => c.AffiliateId == partner.Id).Select(c => c.IsActive).SingleAsync();
        Assert.True(await Live());

        // Suspending switches the coupon off, and approving again switches it back on.
        await svc.UpdateAsync(partner.Id, Edit(AffiliateStatus.Suspended), default);
        Assert.False(await Live());
        await svc.UpdateAsync(partner.Id, Edit(AffiliateStatus.Approved), default);
        Assert.True(await Live());
    }

    [Fact]
    public async Task Agent_summary_splits_cash_float_and_dsr_by_kind()
    {
        await using var db = Db();
        var wallet = new FinancialAccount { BusinessId = Biz, Name = "bKash", Type = FinancialAccountType.MobileWallet, LedgerAccountId = Guid.NewGuid() };
        var till = new FinancialAccount { BusinessId = Biz, Name = "Till", Type = FinancialAccountType.Cash, LedgerAccountId = Guid.NewGuid() };
        // n numbers the transactions AGT-1, AGT-2 and so on.
        var n = 0;
        AgentTransaction Txn(AgentTxnKind kind, decimal amount, decimal fee = 0, decimal cashFee = 0) => new()
        {
            BusinessId = Biz, Number = $"AGT-{++n}", Kind = kind, Date = Day, FloatAccountId = wallet.Id,
            CashAccountId = till.Id, Amount = amount, Fee = fee, CashFee = cashFee,
        };
        var send = Txn(AgentTxnKind.CashIn, 1000m, 14m, 10m);
        send.Due = 90m; send.CustomerDiscount = 20m;
        var fromDsr = Txn(AgentTxnKind.FloatIn, 2000m);
        fromDsr.DeferredCommission = 50m;
        var toDsr = Txn(AgentTxnKind.FloatOut, 300m);
        toDsr.DsrCharge = 5m;
        // Cancelled, so its 777 appears in no figure.
        var cancelled = Txn(AgentTxnKind.CashIn, 777m);
        cancelled.CancelledAtUtc = DateTimeOffset.UtcNow;
        db.AddRange(wallet, till, send, Txn(AgentTxnKind.CashOut, 500m, 10m, 10m),
            Txn(AgentTxnKind.Commission, 12.5m, 12.5m), fromDsr, toDsr, cancelled);
        await db.SaveChangesAsync();
        var svc = new AgentService(db, Stub<INumberingService>.Create(), new FixedTenantContext(Biz, Guid.NewGuid()),
            Stub<IEntitlementService>.Create(), Stub<IJournalService>.Create(),
            Stub<BusinessPlatform.Application.Branches.IBranchAccess>.Create(), Stub<IUserPermissions>.Create());

        var s = await svc.SummaryAsync(Day, Day, default);

        // Count and TotalAmount cover the cash-in and the cash-out (1000 + 500). TotalFee also
        // takes the commission's 12.5: 14 + 10 + 12.5 = 36.5.
        Assert.Equal((2, 1500m, 36.5m), (s.Count, s.TotalAmount, s.TotalFee));
        // The expected figures fit these sums. Cash in is 1000 + 10 cash fee − 90 due − 20
        // discount = 900, and cash out is 500 − 10 cash fee = 490. Float out is the 1000 sent, and
        // float in is 500 + (14 − 10) + 12.5 = 516.5.
        Assert.Equal((900m, 490m, 516.5m, 1000m), (s.CashIn, s.CashOut, s.FloatIn, s.FloatOut));
        Assert.Equal((90m, 20m), (s.DueGiven, s.DiscountGiven));
        // The DSR float moves, 2000 in and 300 out, show up only here and not in FloatIn or
        // FloatOut. Their 50 deferred commission and 5 charge are counted here too.
        Assert.Equal((2000m, 300m, 50m, 5m), (s.DsrIn, s.DsrOut, s.DsrCommission, s.DsrCharges));
    }

    /// <summary>
    /// Runs the factory on every call and stores nothing, so each read goes to the database.
    /// RemoveAsync does nothing.
    /// </summary>
    private sealed class NoCache : ICacheService
    {
        public async Task<T?> GetOrSetAsync<T>(string key, TimeSpan ttl, Func<CancellationToken, Task<T>> factory,
            CancellationToken ct = default) => await factory(ct);
        public Task RemoveAsync(string key, CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Any member called on the proxy throws NotSupportedException carrying the method name.
    /// </summary>
    public class Stub<T> : DispatchProxy where T : class
    {
        public static T Create() => DispatchProxy.Create<T, Stub<T>>();
        protected override object? Invoke(MethodInfo? method, object?[]? args) => throw new NotSupportedException(method?.Name);
    }

    /// <summary>
    /// Runs one command on the server connection string as given, outside the test database, for
    /// CREATE and DROP.
    /// </summary>
    private static async Task Admin(string sql)
    {
        await using var conn = new NpgsqlConnection(Server);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }
}
