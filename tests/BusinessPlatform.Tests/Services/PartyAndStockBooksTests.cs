/*
 * Runs PartyService, InventoryAdjustmentService and the serial ledger's transfer receipt against a
 * fresh PostgreSQL database for each test, created in InitializeAsync and dropped in DisposeAsync.
 * Each test seeds its own rows, calls the service, then reads balances and statuses back, partly
 * through a new context. It also checks the journal lines the Stub proxy recorded. One journal
 * stub is made per instance and shared by every service a test builds, so Posted holds exactly
 * that test's postings. The stub answers control-account lookups with ids from Acct, so the
 * expected lines can name accounts without any ledger being seeded.
 */
using System.Reflection;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Tests.Services;

/// <summary>
/// The party book (a waiver settles the oldest bills first and its cancel gives back exactly that;
/// a kept advance writes off money held for the customer) and the stock book (a gain comes in at
/// its cost, a loss goes out at the layer's cost, wastage counts only what is not reversed, and a
/// reversal needs the stock it takes back).
/// </summary>
public class PartyAndStockBooksTests : IAsyncLifetime
{
    /// <summary>
    /// Same connection settings as the consignment tests; Db() and Admin() swap in the database
    /// name.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// A fixed business day, so the tests set the bills' order by date and the wastage window
    /// themselves.
    /// </summary>
    private static readonly DateOnly Day = new(2025, 6, 10);
    /// <summary>
    /// A new business per instance; the tenant and every seeded row use it.
    /// </summary>
    private readonly Guid _biz = Guid.NewGuid();
    private readonly string _name = "bp_missing_" + Guid.NewGuid().ToString("N");
    private readonly FixedTenantContext _tenant;
    /// <summary>
    /// Held as the Stub type so tests can reach Posted; Journal hands it to services as the
    /// interface.
    /// </summary>
    private readonly Stub<IJournalService> _journal;

    public PartyAndStockBooksTests()
    {
        _tenant = new FixedTenantContext(_biz, Guid.NewGuid());
        _journal = (Stub<IJournalService>)(object)Stub<IJournalService>.Create();
    }

    private IJournalService Journal => (IJournalService)(object)_journal;

    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString)
        .AddInterceptors(new AuditableEntitySaveChangesInterceptor(_tenant, _tenant, Stub<ICacheService>.Create(), new BranchPostingState(), new AuditChangeSet()))
        .Options, _tenant);

    public async Task InitializeAsync()
    {
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        // Only the schema is built here; each test seeds its own rows.
        await db.Database.EnsureCreatedAsync();
    }

    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    [Fact]
    public async Task A_waiver_settles_the_oldest_bills_first_and_its_cancel_puts_them_back()
    {
        await using var db = Db();
        // Karim owes 250, the sum of the two confirmed bills of 100 and 150.
        var karim = new Party { BusinessId = _biz, Name = "Karim", Kind = PartyKind.Customer, Balance = 250m };
        SalesInvoice Bill(string no, int day, decimal total) => new()
        {
            BusinessId = _biz, Number = no, PartyId = karim.Id, WarehouseId = Guid.NewGuid(), Date = Day.AddDays(day),
            SubTotal = total, GrandTotal = total, Status = DocumentStatus.Confirmed,
        };
        // Dated a day earlier, so a waiver settles this bill first.
        var older = Bill("S1", 0, 100m);
        var newer = Bill("S2", 1, 150m);
        db.AddRange(karim, older, newer);
        await db.SaveChangesAsync();
        var parties = Parties(db);

        // 300 is more than the 250 owed, so this waiver must fail validation and post nothing.
        var tooMuch = await parties.WaiveAsync(karim.Id, new WaivePartyBalance(300m, PartyWaiverReason.Discount, Day), default);
        // 130 settles all 100 of the older bill and 30 of the newer, leaving 120 owed.
        var waived = await parties.WaiveAsync(karim.Id, new WaivePartyBalance(130m, PartyWaiverReason.Uncollectible, Day), default);

        Assert.Equal(ErrorKind.Validation, tooMuch.Error.Kind);
        Assert.True(waived.IsSuccess, waived.Error.Message);
        Assert.Equal((100m, 30m, 120m), await State(karim.Id, older.Id, newer.Id));
        // One post only, since the refused waiver posted nothing: bad debt debited 130, receivable
        // credited 130 against Karim.
        Assert.Equal(new[] { (Acct(ControlAccountType.BadDebt), 130m, 0m, (Guid?)null), (Acct(ControlAccountType.AccountsReceivable), 0m, 130m, karim.Id) },
            _journal.Posted.Single().Select(l => (l.AccountId, l.Debit, l.Credit, l.PartyId)).ToArray());

        var cancelled = await parties.CancelWaiverAsync(waived.Value.Id, "keyed twice", default);

        Assert.True(cancelled.Value.IsCancelled);
        // Cancelling gives back exactly what was settled: both bills at 0 and the balance at 250
        // again.
        Assert.Equal((0m, 0m, 250m), await State(karim.Id, older.Id, newer.Id));
        // A waiver already cancelled can't be cancelled again.
        Assert.Equal(ErrorKind.Conflict, (await parties.CancelWaiverAsync(waived.Value.Id, "", default)).Error.Kind);
    }

    [Fact]
    public async Task A_kept_advance_writes_off_only_money_held_for_the_customer()
    {
        await using var db = Db();
        // A negative balance is money held for Rina: 500 of credit.
        var rina = new Party { BusinessId = _biz, Name = "Rina", Kind = PartyKind.Customer, Balance = -500m };
        db.Add(rina);
        await db.SaveChangesAsync();
        var parties = Parties(db);

        var held = await parties.CreditHeldAsync(rina.Id, default);
        // Keeping 200 of the advance is not a receivable waiver, and 500 − 200 leaves 300 held.
        var kept = await parties.WaiveAsync(rina.Id, new WaivePartyBalance(200m, PartyWaiverReason.AdvanceKept, Day), default);

        Assert.Equal(500m, held);
        Assert.False(kept.Value.Receivable);
        Assert.Equal(300m, await parties.CreditHeldAsync(rina.Id, default));
        // Receivable is debited 200 to use up the credit, and cancellation income is credited 200.
        Assert.Equal(new[] { (Acct(ControlAccountType.AccountsReceivable), 200m, 0m), (Acct(ControlAccountType.CancellationIncome), 0m, 200m) },
            _journal.Posted.Single().Select(l => (l.AccountId, l.Debit, l.Credit)).ToArray());
    }

    [Fact]
    public async Task Stock_gains_and_losses_carry_their_cost_and_a_reversal_needs_the_stock_back()
    {
        await using var db = Db();
        var unit = new Unit { BusinessId = _biz, Name = "Piece", Symbol = "pc" };
        // CostPrice 4 differs from the opening cost of 5, so the wastage figure shows which cost
        // is used.
        var soap = new Product { BusinessId = _biz, Name = "Soap", BaseUnitId = unit.Id, CostPrice = 4m };
        var shop = new Warehouse { BusinessId = _biz, Name = "Shop", IsDefault = true };
        db.AddRange(unit, soap, shop);
        await db.SaveChangesAsync();
        // Both services get the same journal stub, so their postings land in one Posted list in
        // order.
        var stock = new InventoryAdjustmentService(db, new InventoryService(db, _tenant, Journal), Journal,
            Stub<INumberingService>.Create(), Stub<IBranchAccess>.Create());
        // A one-line adjustment of soap in the shop on Day. A positive qty brings stock in and a
        // negative one takes it out; a cost is given only for stock coming in.
        Task<Result<AdjustmentDto>> Adjust(AdjustmentReason reason, decimal qty, decimal? cost = null) =>
            stock.CreateAsync(new CreateAdjustment(shop.Id, Day, reason, [new AdjustmentLineInput(soap.Id, null, "", qty, cost)]), default);

        // 10 in at 5 each: inventory debited 50 against opening balance equity.
        var opening = await Adjust(AdjustmentReason.Opening, 10m, 5m);
        // 4 out as wastage at the layer's cost of 5, not the product's 4: 4 × 5 = 20 to shrinkage.
        var wasted = await Adjust(AdjustmentReason.Wastage, -4m);
        var wastage = await stock.WastageTotalAsync(Day, Day, default);

        Assert.True(opening.IsSuccess && wasted.IsSuccess, opening.Error.Message + wasted.Error.Message);
        Assert.Equal(20m, wastage);
        Assert.Equal(new[] { (Acct(ControlAccountType.Inventory), 50m, 0m), (Acct(ControlAccountType.OpeningBalanceEquity), 0m, 50m),
                             (Acct(ControlAccountType.Shrinkage), 20m, 0m), (Acct(ControlAccountType.Inventory), 0m, 20m) },
            _journal.Posted.SelectMany(p => p).Select(l => (l.AccountId, l.Debit, l.Credit)).ToArray());

        // Six are left, so the ten that came in can't all go back; the four written off can.
        var undoOpening = await stock.ReverseAsync(opening.Value.Id, default);
        var undoWaste = await stock.ReverseAsync(wasted.Value.Id, default);

        // Undoing the opening would take out 10 while only 6 are on hand, so it is refused.
        Assert.Equal(ErrorKind.Conflict, undoOpening.Error.Kind);
        Assert.True(undoWaste.IsSuccess, undoWaste.Error.Message);
        // Reversed wastage no longer counts, so the day's total drops from 20 to 0.
        Assert.Equal(0m, await stock.WastageTotalAsync(Day, Day, default));
        // An adjustment already reversed can't be reversed again.
        Assert.Equal(ErrorKind.Conflict, (await stock.ReverseAsync(wasted.Value.Id, default)).Error.Kind);
        await using var read = Db();
        var layer = await read.StockBalances.SingleAsync(s => s.ProductId == soap.Id);
        // Back to 10 on hand at an average cost of 5: the four reversed came back at the cost they
        // left at.
        Assert.Equal((10m, 5m), (layer.QtyBase, layer.MovingAvgCost));
    }

    [Fact]
    public async Task A_transfer_counted_in_per_product_lands_no_more_serials_than_arrived_across_its_variants()
    {
        await using var db = Db();
        Guid phone = Guid.NewGuid(), red = Guid.NewGuid(), blue = Guid.NewGuid(), transfer = Guid.NewGuid(), shop = Guid.NewGuid();
        ProductSerial Sent(string serial, Guid variant) => new()
        {
            BusinessId = _biz, ProductId = phone, VariantId = variant, Serial = serial, Status = SerialStatus.InTransit, TransferId = transfer, ReceivedOn = Day,
        };
        // Four phones in transit on one transfer, two on each variant.
        db.ProductSerials.AddRange(Sent("A1", red), Sent("A2", red), Sent("B1", blue), Sent("B2", blue));
        await db.SaveChangesAsync();
        // SerialLedger is found by name in the services' assembly, and its ReceiveTransferAsync is
        // invoked as a static method, with null as the target.
        var receive = typeof(StockTransferService).Assembly.GetType("BusinessPlatform.Infrastructure.Services.SerialLedger")!.GetMethod("ReceiveTransferAsync")!;

        // Four went out on a line with no variant; three arrived.
        await (Task)receive.Invoke(null, [db, transfer, shop, new Dictionary<(Guid, Guid?), decimal> { [(phone, null)] = 3m }, CancellationToken.None])!;
        // The receipt changes tracked serials; this save stores them before the statuses are
        // queried.
        await db.SaveChangesAsync();

        var statuses = await db.ProductSerials.Where(x => x.TransferId == transfer).Select(x => x.Status).ToListAsync();
        // Three of the four go into stock and one is written off, even though the arrival was
        // keyed by product alone with no variant.
        Assert.Equal((3, 1), (statuses.Count(x => x == SerialStatus.InStock), statuses.Count(x => x == SerialStatus.WrittenOff)));
    }

    private PartyService Parties(AppDbContext db) =>
        new(db, Journal, Stub<INumberingService>.Create(), _tenant, Stub<IUserPermissions>.Create());

    /// <summary>
    /// Reads each bill's ReturnSettled and the party's balance through a fresh context, so the
    /// values come from the database.
    /// </summary>
    private async Task<(decimal Older, decimal Newer, decimal Balance)> State(Guid party, Guid older, Guid newer)
    {
        await using var db = Db();
        var settled = await db.SalesInvoices.Where(i => i.PartyId == party).ToDictionaryAsync(i => i.Id, i => i.ReturnSettled);
        return (settled[older], settled[newer], await db.Parties.Where(p => p.Id == party).Select(p => p.Balance).SingleAsync());
    }

    /// <summary>The stand-in journal's account for a control account.</summary>
    private static Guid Acct(ControlAccountType control) => new((int)control + 1, 0, 0, new byte[8]);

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

    /// <summary>A stand-in that succeeds quietly: every control account has a fixed id, a posting
    /// is recorded, the posting warehouse is the one asked for, the owner may do everything.</summary>
    public class Stub<T> : DispatchProxy where T : class
    {
        public List<IReadOnlyList<JournalLineInput>> Posted { get; } = [];

        public static T Create() => DispatchProxy.Create<T, Stub<T>>();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            if (method.Name == nameof(IJournalService.PostAsync)) Posted.Add((IReadOnlyList<JournalLineInput>)args![5]!);
            // A call returning Guid is taken as a control-account lookup keyed by its first
            // argument and answered with Acct of it; the tests' expected lines depend on this.
            if (type == typeof(Task<Guid>)) return Task.FromResult(Acct((ControlAccountType)args![0]!));
            // Echoes the first argument back when it is a Guid, so the warehouse asked for is the
            // one used.
            if (type == typeof(Task<Result<Guid>>))
                return Task.FromResult(Result.Success(args![0] as Guid? ?? Guid.Empty));
            if (type == typeof(void)) return null;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type == typeof(Task<Result>)) return Task.FromResult(Result.Success());
            // A fresh number on each call, so documents saved in one database don't share a
            // number.
            if (type == typeof(Task<string>)) return Task.FromResult("N-" + Guid.NewGuid().ToString("N")[..8]);
            if (type == typeof(Task<bool>)) return Task.FromResult(true);
            // Any other return type gets its default value rather than an error, unlike the
            // consignment tests' stub, which throws.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
