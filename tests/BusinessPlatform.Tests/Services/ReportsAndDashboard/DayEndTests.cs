/*
 * Builds a PostgreSQL database for each test, seeds it with sales bills and cash-book entries
 * around one fixed day, and checks the figures ReportService computes for that day.
 * InitializeAsync creates the empty database through Admin, builds the schema with
 * EnsureCreatedAsync and saves the seed rows; each test then opens its own context on that
 * database, and DisposeAsync drops it. The nested DispatchProxy class lets the report service be
 * built without real branch or user-directory collaborators. The second test adds catalogue rows
 * and a bill of its own on top of the shared seed.
 */
using System.Reflection;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BranchAccess = BusinessPlatform.Application.Branches.BranchAccess;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Tests.Services.ReportsAndDashboard;

/// <summary>
/// The day-end report's takings: which bills a day earns (delivered ones count on their delivery
/// day, drafts and cancelled ones never) and the cash-book's expense and income sides.
/// </summary>
public class DayEndTests : IAsyncLifetime
{
    /// <summary>
    /// Only the server comes from here, taken from BP_TEST_PG when that is set; each connection
    /// swaps in this instance's database name.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// One business id for the class, so the seed rows and every context built by Db belong to the
    /// same business.
    /// </summary>
    private static readonly Guid Biz = Guid.NewGuid();
    private static readonly DateOnly Day = new(2025, 6, 15);
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own database, created
    /// before it and dropped after it.
    /// </summary>
    private readonly string _name = "bp_dayend_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Each call returns a new context on this instance's database, with a fixed business and a new
    /// random user id.
    /// </summary>
    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString).Options,
        new FixedTenantContext(Biz, Guid.NewGuid()));

    public async Task InitializeAsync()
    {
        // The schema can only be built once the database exists, and CREATE DATABASE cannot run
        // through a context aimed at that database.
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        await db.Database.EnsureCreatedAsync();
        var party = new Party { BusinessId = Biz, Name = "Rahim", Kind = PartyKind.Customer, IsActive = true };
        var store = new Warehouse { BusinessId = Biz, Name = "Main", IsActive = true, IsDefault = true };
        var till = new FinancialAccount { BusinessId = Biz, Name = "Till", Type = FinancialAccountType.Cash, LedgerAccountId = Guid.NewGuid(), IsActive = true };
        db.AddRange(party, store, till);
        var n = 0;
        // The local helper numbers bills S-1, S-2 and so on in call order; only a 100 bill gets a
        // discount, 5, which becomes the day's whole expected discount.
        SalesInvoice Bill(DateOnly date, decimal total, DocumentStatus status = DocumentStatus.Confirmed, DateOnly? deliveredOn = null) =>
            new() { BusinessId = Biz, Number = $"S-{++n}", PartyId = party.Id, WarehouseId = store.Id, Date = date, Status = status,
                    GrandTotal = total, SubTotal = total, DeliveredOn = deliveredOn, DiscountTotal = total == 100m ? 5m : 0m };
        db.SalesInvoices.AddRange(
            Bill(Day, 100m),                                         // earned today
            Bill(Day.AddDays(-2), 50m, deliveredOn: Day),            // delivered today: earned today
            Bill(Day, 40m, DocumentStatus.Draft),                    // a draft earns nothing
            Bill(Day, 60m, deliveredOn: Day.AddDays(1)),             // delivered tomorrow: not yet
            Bill(Day, 70m, DocumentStatus.Cancelled));               // cancelled today
        // One category on each side of the cash book, so the report's expense and income totals
        // can be checked apart.
        var rent = new CashbookCategory { BusinessId = Biz, Name = "Rent", Kind = CashbookKind.Expense, IsActive = true };
        var misc = new CashbookCategory { BusinessId = Biz, Name = "Misc", Kind = CashbookKind.Income, IsActive = true };
        db.AddRange(rent, misc);
        CashbookEntry Entry(CashbookCategory c, decimal amount, DocumentStatus status = DocumentStatus.Confirmed) =>
            new() { BusinessId = Biz, Kind = c.Kind, CategoryId = c.Id, FinancialAccountId = till.Id, Date = Day, Amount = amount, Status = status };
        // The cancelled 99 rent entry must be left out, which leaves 30 of expense and 20 of
        // income.
        db.CashbookEntries.AddRange(Entry(rent, 30m), Entry(misc, 20m), Entry(rent, 99m, DocumentStatus.Cancelled));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// WITH (FORCE) also ends connections that are still open on the database, such as ones kept by
    /// the Npgsql pool, which would otherwise block the drop.
    /// </summary>
    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    [Fact]
    public async Task A_day_earns_its_delivered_bills_and_splits_the_cash_book()
    {
        await using var db = Db();
        var reports = new ReportService(db, Stub<IBranchAccess>.Create(), Stub<IUserDirectory>.Create());
        // Only the Sales and Expenses sections are switched on.
        var scope = new DashboardScope(Sales: true, Purchases: false, Payments: false, Expenses: true,
            Parties: false, Cash: false, Profit: false, Inventory: false, MyBook: false);

        var report = await reports.DayEndAsync(Day, Day, null, false, scope, default);

        // Traced: only S-1 (100, discount 5) and S-2 (50, delivered today) count, giving 2 bills,
        // 150 and 5.
        Assert.Equal((2, 150m, 5m), (report.Sales.Bills, report.Sales.BillTotal, report.Sales.Discount));
        // The cancelled 70 bill is counted in its own figures and not in the takings.
        Assert.Equal((1, 70m), (report.Sales.CancelledBills, report.Sales.CancelledAmount));
        Assert.Equal((30m, 20m), (report.Cashbook.Expense, report.Cashbook.Income));
        // Only Rent has a confirmed expense entry, so it is the single expense category.
        Assert.Equal("Rent", Assert.Single(report.Cashbook.ExpenseByCategory).Name);
        // The sellers' rows add up to the same 150 as the bills, even though the user directory
        // gives no names.
        Assert.Equal(150m, report.Sellers.Sum(s => s.Sales));
    }

    [Fact]
    public async Task A_draft_return_takes_nothing_off_its_categorys_sales()
    {
        await using var db = Db();
        var unit = new Unit { BusinessId = Biz, Name = "Piece", Symbol = "pc" };
        var shelf = new Category { BusinessId = Biz, Name = "Tea" };
        var tea = new Product { BusinessId = Biz, Name = "Tea", BaseUnitId = unit.Id, CategoryId = shelf.Id };
        var party = new Party { BusinessId = Biz, Name = "Karim", Kind = PartyKind.Customer, IsActive = true };
        var store = new Warehouse { BusinessId = Biz, Name = "Back", IsActive = true };
        var bill = new SalesInvoice { BusinessId = Biz, Number = "S-TEA", PartyId = party.Id, WarehouseId = store.Id, Date = Day, GrandTotal = 50m, SubTotal = 50m };
        // Five sold at 10 each, with a cost of 30.
        bill.Lines.Add(new SalesInvoiceLine { BusinessId = Biz, ProductId = tea.Id, UnitId = unit.Id, Qty = 5m, QtyBase = 5m, Rate = 10m, LineTotal = 50m, CogsAmount = 30m });
        var draft = new SalesReturn { BusinessId = Biz, Number = "SR-TEA", PartyId = party.Id, WarehouseId = store.Id, Date = Day, Status = DocumentStatus.Draft, GrandTotal = 20m };
        draft.Lines.Add(new SalesReturnLine { BusinessId = Biz, ProductId = tea.Id, UnitId = unit.Id, Qty = 2m, QtyBase = 2m, Rate = 10m, LineTotal = 20m, CogsAmount = 12m });
        db.AddRange(unit, shelf, tea, party, store, bill, draft);
        await db.SaveChangesAsync();

        var report = await new ReportService(db, Stub<IBranchAccess>.Create(), Stub<IUserDirectory>.Create()).CategoryPerformanceAsync(Day, Day, default);

        var row = Assert.Single(report.Rows, r => r.CategoryId == shelf.Id);
        // Had the draft return counted, its 2, 20 and 12 would have brought this down to 3, 30 and
        // 18.
        Assert.Equal((5m, 50m, 30m), (row.QtySold, row.Revenue, row.Cogs));
    }

    /// <summary>
    /// Runs through the built-in postgres database, because a database cannot be created or dropped
    /// over a connection to itself.
    /// </summary>
    private static async Task Admin(string sql)
    {
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }

    /// <summary>A stand-in that answers every call with an empty result: no branch scope, no
    /// names.</summary>
    public class Stub<T> : DispatchProxy where T : class
    {
        public static T Create() => DispatchProxy.Create<T, Stub<T>>();

        /// <summary>
        /// Only the two return types that ReportService asks for are answered; any other call
        /// throws with the method's name, so an unexpected call fails the test.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            if (type == typeof(Task<BranchAccess>)) return Task.FromResult(new BranchAccess(null, null));
            if (type == typeof(Task<IReadOnlyDictionary<Guid, string>>))
                return Task.FromResult<IReadOnlyDictionary<Guid, string>>(new Dictionary<Guid, string>());
            throw new NotSupportedException(method.Name);
        }
    }
}
