/*
 * Builds a throwaway PostgreSQL database for each test and seeds it with one consignment lot, its
 * 6,000 sale, the payable and dadon, and a cash drawer's ledger lines. It then drives
 * ConsignmentService and CashMatchService against that database. xUnit makes a new instance for
 * each test, so InitializeAsync creates and seeds a fresh database named after the instance, and
 * DisposeAsync drops it. Db() opens a new context on every call, and the tests read results back
 * through a separate context so they see what was saved, not tracked objects. The nested Stub
 * proxy answers for the collaborating services and keeps the journal lines a settlement posts,
 * which the tests check.
 */
using System.Reflection;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Tests.Services.Consignment;

/// <summary>
/// The patti a consignment lot settles into (commission, charges, dadon taken back, what is left
/// to pay and the ledger it posts) and the cash match of a drawer's day (expected figure, the
/// difference and the status a count takes), on a PostgreSQL database of its own.
/// </summary>
public class ConsignmentAndCashMatchTests : IAsyncLifetime
{
    /// <summary>
    /// Connection settings come from the BP_TEST_PG variable when it is set; Db() and Admin()
    /// replace the database name on top of them.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// Static ids shared by every instance and used to build the tenant below; tests are kept apart
    /// by each having its own database, not by these ids.
    /// </summary>
    private static readonly Guid Biz = Guid.NewGuid(), User = Guid.NewGuid();
    /// <summary>
    /// Unique per instance, so no two tests share a database. The N format leaves only hex digits,
    /// which are valid inside the quoted name.
    /// </summary>
    private readonly string _name = "bp_consign_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Ids of the seeded rows, captured at the end of InitializeAsync so each test can find them
    /// through a fresh context.
    /// </summary>
    private Guid _lot, _line, _consignor, _till, _drawer;
    /// <summary>
    /// Set from BusinessClock once the schema exists; every seeded document, settlement and cash
    /// count is dated with it.
    /// </summary>
    private DateOnly _today;

    /// <summary>
    /// One tenant serves as the context's tenant and as both tenant arguments to the interceptor,
    /// so every saved row is stamped with Biz.
    /// </summary>
    private static readonly FixedTenantContext Tenant = new(Biz, User);

    // With the interceptor the app registers, so rows get their business and creation stamps.
    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString)
        .AddInterceptors(new AuditableEntitySaveChangesInterceptor(Tenant, Tenant, Stub<ICacheService>.Create(), new BranchPostingState(), new AuditChangeSet()))
        .Options, Tenant);

    public async Task InitializeAsync()
    {
        // Has to run first: the database must exist before a context can connect and
        // EnsureCreatedAsync can build the schema.
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        await db.Database.EnsureCreatedAsync();
        _today = (await BusinessClock.TodayAsync(db, default)).Date;
        // Every ledger account is built as an active control account and only ControlType differs;
        // the summary test finds the payable by ControlAccountType.ConsignorPayable.
        Account Acc(string code, ControlAccountType control) =>
            new() { BusinessId = Biz, Code = code, Name = code, Type = AccountType.Asset, NormalBalance = NormalBalance.Debit, ControlType = control, IsControl = true, IsActive = true };
        var payable = Acc("2250", ControlAccountType.ConsignorPayable);
        var cash = Acc("1000", ControlAccountType.CashAndBank);
        var drawerLedger = Acc("1001", ControlAccountType.CashAndBank);
        db.Accounts.AddRange(payable, cash, drawerLedger);
        var consignor = new Party { BusinessId = Biz, Name = "Bepari", Kind = PartyKind.Vendor };
        var buyer = new Party { BusinessId = Biz, Name = "Buyer", Kind = PartyKind.Customer };
        db.Parties.AddRange(consignor, buyer);
        // The till pays the dadon and the truck charge. It starts at a CurrentBalance of 1,000;
        // the settlement test expects 700 after settling and 1,000 again after cancelling.
        var till = new FinancialAccount { BusinessId = Biz, Name = "Till", Type = FinancialAccountType.Cash, LedgerAccountId = cash.Id, CurrentBalance = 1000 };
        // The drawer has only an OpeningBalance of 500; with yesterday's 100 the cash match
        // expects an opening of 600.
        var drawer = new FinancialAccount { BusinessId = Biz, Name = "Drawer", Type = FinancialAccountType.Cash, LedgerAccountId = drawerLedger.Id, OpeningBalance = 500 };
        db.FinancialAccounts.AddRange(till, drawer);

        // A lot of 100, 60 of it sold on one bill for 6,000; the sale owes the consignor 6,000 and
        // he already holds a 1,000 dadon.
        var lot = new ConsignmentLot { BusinessId = Biz, Number = "LOT-1", ConsignorPartyId = consignor.Id, WarehouseId = Guid.NewGuid(), Date = _today, CommissionPercent = 6 };
        // 60 sold plus the 35 returned and 5 wasted that Settle passes makes the 100 received, so
        // the line adds up. With 30 returned the total is 95 and the preview fails.
        var line = new ConsignmentLotLine { BusinessId = Biz, Lot = lot, LineNo = 1, ProductId = Guid.NewGuid(), QtyReceived = 100, QtySold = 60 };
        lot.Lines.Add(line);
        db.ConsignmentLots.Add(lot);
        var bill = new SalesInvoice { BusinessId = Biz, Number = "INV-1", PartyId = buyer.Id, WarehouseId = lot.WarehouseId, Date = _today, GrandTotal = 6000, EmiMarkupPercent = 0 };
        db.SalesInvoices.Add(bill);
        // ConsignmentLotId and ConsignmentAmount tie this 6,000 to the lot; the preview reports it
        // as GrossSales with QtySold 60.
        db.SalesInvoiceLines.Add(new SalesInvoiceLine { BusinessId = Biz, SalesInvoiceId = bill.Id, ProductId = line.ProductId, Qty = 60, QtyBase = 60, Rate = 100, ConsignmentLotId = lot.Id, ConsignmentAmount = 6000, ReferrerCommissionPercent = 0 });
        // The 1,000 dadon paid from the till. Settling applies it (AppliedAmount 1,000) and
        // cancelling sets it back to 0.
        db.ConsignmentAdvances.Add(new ConsignmentAdvance { BusinessId = Biz, ConsignorPartyId = consignor.Id, PaymentId = Guid.NewGuid(), FinancialAccountId = till.Id, Date = _today, Amount = 1000 });
        // Credits the payable by 6,000 against the consignor; SummaryAsync reports this as
        // OwedToConsignors.
        Post(db, _today, (payable.Id, 0, 6000, consignor.Id));

        // The drawer: 500 opening, 100 in yesterday; today 120.50 in and 20.25 out.
        Post(db, _today.AddDays(-1), (drawerLedger.Id, 100, 0, null), "Payment RCV-2025-0001");
        // Today's inflow of 120.50 is the day's InTotal; the test expects a single line of kind
        // other_in.
        Post(db, _today, (drawerLedger.Id, 120.50m, 0, null), "Payment RCV-2025-0002");
        // Today's outflow of 20.25, expected as one expense line: 600 + 120.50 − 20.25 = 700.25
        // expected.
        Post(db, _today, (drawerLedger.Id, 0, 20.25m, null), "Cashbook CB-2025-0001");
        // A single save writes the whole seed, with the interceptor stamping each row.
        await db.SaveChangesAsync();
        (_lot, _line, _consignor, _till, _drawer) = (lot.Id, line.Id, consignor.Id, till.Id, drawer.Id);
    }

    /// <summary>
    /// Each entry carries one line, so only the named account moves. The number takes six hex
    /// digits of a new Guid so that entries added in one save get different numbers.
    /// </summary>
    private static void Post(AppDbContext db, DateOnly date, (Guid Account, decimal Debit, decimal Credit, Guid? Party) line, string memo = "Sales invoice")
    {
        var entry = new JournalEntry { BusinessId = Biz, Number = "JE-" + Guid.NewGuid().ToString("N")[..6], Date = date, Memo = memo };
        entry.Lines.Add(new JournalLine { BusinessId = Biz, JournalEntry = entry, AccountId = line.Account, Debit = line.Debit, Credit = line.Credit, PartyId = line.Party, LineNo = 1 });
        db.JournalEntries.Add(entry);
    }

    /// <summary>
    /// WITH (FORCE) ends connections still open on the database, such as pooled ones left by the
    /// contexts, so the drop can go through.
    /// </summary>
    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    /// <summary>
    /// Only the journal stub can be supplied, so a test can read what was posted; the numbering,
    /// settings and branch services are always new stubs.
    /// </summary>
    private ConsignmentService Service(AppDbContext db, Stub<IJournalService>? journal = null) =>
        new(db, Stub<INumberingService>.Create(), (IJournalService?)journal ?? Stub<IJournalService>.Create(),
            Stub<ISettingsService>.Create(), Stub<IBranchAccess>.Create());

    /// <summary>
    /// Labour is kept at 5 a unit (5 × 60 = 300), and the truck's 300 is paid on the consignor's
    /// behalf from the till. The one disposition returns `returned` and wastes 5. A null perUnit
    /// leaves the lot's 6 percent in force, and a null advance applies the whole 1,000 outstanding.
    /// </summary>
    private SettleLot Settle(decimal? perUnit = null, decimal? advance = null, decimal returned = 35) => new(_today,
        CommissionPerUnit: perUnit, AdvanceApplied: advance, PaidOnAccountId: _till,
        Charges: [new("Labour", true, RatePerUnit: 5), new("Truck", false, Amount: 300)],
        Dispositions: [new(_line, returned, 5)]);

    /// <summary>
    /// Attribute arguments can't be decimal, so the rows use double and the test casts them back.
    /// Net payable is gross less commission, both charges and dadon: 6,000 − 360 − 300 − 300 −
    /// 1,000 = 4,040 and 6,000 − 120 − 300 − 300 − 500 = 4,780. The 5,100 row fails because only
    /// 6,000 − 360 − 600 = 5,040 is left.
    /// </summary>
    [Theory]
    // 6% of 6,000; labour 5 × 60 kept, truck 300 paid on his behalf; the whole dadon comes back.
    [InlineData(null, null, 35, 360, 1000, 4040, null)]
    // A rate per unit wins over the percent: 2 × 60.
    [InlineData(2.0, 500.0, 35, 120, 500, 4780, null)]
    // More dadon than is left after commission and charges, and a lot line that doesn't add up.
    [InlineData(null, 5100.0, 35, 0, 0, 0, ErrorKind.Validation)]
    [InlineData(null, null, 30, 0, 0, 0, ErrorKind.Validation)]
    public async Task Preview_works_out_the_patti(double? perUnit, double? advance, double returned,
        double commission, double applied, double net, ErrorKind? error)
    {
        await using var db = Db();
        var r = await Service(db).PreviewSettlementAsync(_lot, Settle((decimal?)perUnit, (decimal?)advance, (decimal)returned), default);
        // Comparing kinds covers both outcomes: the expected error is null exactly when the
        // preview must succeed.
        Assert.Equal(error, r.IsFailure ? r.Error.Kind : null);
        if (r.IsFailure) return;
        var f = r.Value;
        // These figures are the same on every row: 60 sold for 6,000, 300 of charges kept and 300
        // paid on, and 1,000 of dadon outstanding.
        Assert.Equal((6000m, 60m, (decimal)commission, 300m, 300m, 1000m), (f.GrossSales, f.QtySold, f.CommissionAmount, f.ChargesKept, f.ChargesPaidOn, f.AdvanceOutstanding));
        Assert.Equal(((decimal)applied, (decimal)net, 35m, 5m), (f.AdvanceApplied, f.NetPayable, f.QtyReturned, f.QtyWasted));
    }

    [Fact]
    public async Task Settling_posts_a_balanced_patti_and_cancelling_it_reopens_the_lot()
    {
        // The proxy Create returns is a Stub<IJournalService>, so the cast through object reaches
        // its Posted list.
        var journal = (Stub<IJournalService>)(object)Stub<IJournalService>.Create();
        await using (var db = Db())
        {
            var r = await Service(db, journal).SettleLotAsync(_lot, Settle(), default);
            Assert.True(r.IsSuccess, r.Error.Message);
            Assert.Equal(4040m, r.Value.Figures.NetPayable);
        }
        // Payable debited with all that came off it; commission, charges, the till and the dadon credited.
        var lines = Assert.Single(journal.Posted);
        Assert.Equal([1960m, 0, 0, 0, 0], lines.Select(l => l.Debit));
        Assert.Equal([0, 360m, 300m, 300m, 1000m], lines.Select(l => l.Credit));

        // A new context, so the assertions read what the settlement saved rather than objects
        // tracked by the first one.
        await using (var db = Db())
        {
            Assert.Equal(ConsignmentLotStatus.Settled, (await db.ConsignmentLots.SingleAsync(l => l.Id == _lot)).Status);
            var line = await db.ConsignmentLotLines.SingleAsync(l => l.Id == _line);
            Assert.Equal((35m, 5m), (line.QtyReturned, line.QtyWasted));
            Assert.Equal(1000m, await db.ConsignmentAdvances.Select(a => a.AppliedAmount).SingleAsync());
            Assert.Equal(960m, await db.Parties.Where(p => p.Id == _consignor).Select(p => p.Balance).SingleAsync());
            // The till lost only the truck charge paid from it: 1,000 − 300 = 700.
            Assert.Equal(700m, await db.FinancialAccounts.Where(a => a.Id == _till).Select(a => a.CurrentBalance).SingleAsync());
            var id = await db.ConsignmentSettlements.Select(s => s.Id).SingleAsync();
            // Cancelling goes through the same journal stub; the test then checks only the saved
            // rows.
            Assert.True((await Service(db, journal).CancelSettlementAsync(id, new(null), default)).IsSuccess);
        }
        await using (var db = Db())
        {
            // After cancelling, the lot, the dadon, the consignor's balance and the till are all
            // back to their seeded values.
            Assert.Equal(ConsignmentLotStatus.Open, (await db.ConsignmentLots.SingleAsync(l => l.Id == _lot)).Status);
            Assert.Equal(0m, await db.ConsignmentAdvances.Select(a => a.AppliedAmount).SingleAsync());
            Assert.Equal((0m, 1000m), (await db.Parties.Where(p => p.Id == _consignor).Select(p => p.Balance).SingleAsync(),
                await db.FinancialAccounts.Where(a => a.Id == _till).Select(a => a.CurrentBalance).SingleAsync()));
        }
    }

    [Fact]
    public async Task The_summary_owes_consignors_only_what_posted_entries_credit()
    {
        await using var db = Db();
        var payable = await db.Accounts.Where(a => a.ControlType == ControlAccountType.ConsignorPayable).Select(a => a.Id).SingleAsync();
        // An unposted entry crediting the same payable and consignor by 500; counting drafts would
        // make the summary 6,500 instead of 6,000.
        var draft = new JournalEntry { BusinessId = Biz, Number = "JE-DRAFT", Date = _today, Memo = "Draft", IsPosted = false };
        draft.Lines.Add(new JournalLine { BusinessId = Biz, JournalEntry = draft, AccountId = payable, Credit = 500, PartyId = _consignor, LineNo = 1 });
        db.JournalEntries.Add(draft);
        await db.SaveChangesAsync();
        Assert.Equal(6000m, (await Service(db).SummaryAsync(null, null, default)).OwedToConsignors);
    }

    [Fact]
    public async Task Cash_match_counts_against_the_days_expected_figure()
    {
        await using var db = Db();
        var match = new CashMatchService(db, null!, Stub<IUserDirectory>.Create(), Stub<IBranchAccess>.Create(), null!);
        // No view of every account and no right to book, which the Book resolution below runs
        // into.
        var access = new MatchAccess(SeesAllAccounts: false, MayBook: false);

        // Opening 600 is the 500 opening balance plus yesterday's 100; 600 + 120.50 − 20.25 gives
        // 700.25 expected.
        var day = (await match.DayAsync(_drawer, null, access, default)).Value;
        Assert.Equal((600m, 120.50m, 20.25m, 700.25m), (day.Opening, day.InTotal, day.OutTotal, day.Expected));
        Assert.Equal(["other_in"], day.In.Select(l => l.Kind));
        Assert.Equal(["expense"], day.Out.Select(l => l.Kind));

        // A count made of the amount counted, the expected figure the counter was shown, and how
        // any difference is handled.
        RecordCashMatch Count(decimal counted, decimal seen, CashMatchResolution how) =>
            new(_today, counted, seen, Reason: CashMismatchReason.CountingError, Resolution: how);
        // A figure that moved since it was shown, and booking without the right to book, are refused.
        Assert.Equal(ErrorKind.Conflict, (await match.RecordAsync(_drawer, Count(690, 700, CashMatchResolution.LeaveOpen), access, default)).Error.Kind);
        // The figure seen matches 700.25 here, so only the Book resolution is refused.
        Assert.Equal(ErrorKind.Forbidden, (await match.RecordAsync(_drawer, Count(690, 700.25m, CashMatchResolution.Book), access, default)).Error.Kind);

        // 690.25 counted against 700.25 expected gives a difference of −10, left open.
        var open = (await match.RecordAsync(_drawer, Count(690.25m, 700.25m, CashMatchResolution.LeaveOpen), access, default)).Value.Summary;
        Assert.Equal((-10m, CashMatchStatus.Open), (open.Difference, open.Status));
        // Spaces the two counts apart in time, so the matched count is the later one.
        await Task.Delay(10);
        var exact = (await match.RecordAsync(_drawer, Count(700.25m, 700.25m, CashMatchResolution.None), access, default)).Value.Summary;
        Assert.Equal(CashMatchStatus.Matched, exact.Status);
        // Once a later count matched, the difference left open reads as cleared.
        var history = (await match.MatchesAsync(_drawer, null, null, 1, 20, access, default)).Value.Items;
        // Page 1 of up to 20 entries, with the matched count listed before the earlier open one.
        Assert.Equal([CashMatchStatus.Matched, CashMatchStatus.ClearedLater], history.Select(h => h.Status));
    }

    /// <summary>
    /// Runs on the postgres maintenance database, because a database can't be created or dropped
    /// over a connection to itself.
    /// </summary>
    private static async Task Admin(string sql)
    {
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }

    /// <summary>Stand-in for the services around the ones under test; it records journal posts.</summary>
    public class Stub<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Filled per proxy instance, so every service built with one instance adds its posts to
        /// the same list.
        /// </summary>
        public List<IReadOnlyList<JournalLineInput>> Posted { get; } = [];

        public static T Create() => DispatchProxy.Create<T, Stub<T>>();

        /// <summary>
        /// PostAsync's sixth argument is taken as the journal lines and recorded before a return
        /// value is picked.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            if (method.Name == nameof(IJournalService.PostAsync)) Posted.Add((IReadOnlyList<JournalLineInput>)args![5]!);
            // Each return type handled below gets a successful answer: a fixed document number for
            // strings, a new Guid, BranchAccess(null, null) and an empty name lookup. Any other
            // type throws NotSupportedException, so an unplanned call fails the test.
            if (type == typeof(void)) return null;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type == typeof(Task<Result>)) return Task.FromResult(Result.Success());
            if (type == typeof(Task<string>)) return Task.FromResult("PATTI-2025-0001");
            if (type == typeof(Task<Error?>)) return Task.FromResult<Error?>(null);
            if (type == typeof(Task<Guid>)) return Task.FromResult(Guid.NewGuid());
            if (type == typeof(Task<BusinessPlatform.Application.Branches.BranchAccess>)) return Task.FromResult(new BusinessPlatform.Application.Branches.BranchAccess(null, null));
            if (type == typeof(Task<IReadOnlyDictionary<Guid, string>>))
                return Task.FromResult<IReadOnlyDictionary<Guid, string>>(new Dictionary<Guid, string>());
            throw new NotSupportedException(method.Name);
        }
    }
}
