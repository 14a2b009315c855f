/*
 * Runs sales and returns through the real sales, return, stock, journal and numbering services
 * against a PostgreSQL database made for each test, with the other collaborators faked through
 * DispatchProxy. InitializeAsync seeds the business, one control account per type, a warehouse, a
 * product, a customer, a walk-in party, a cash account and an opening stock of ten at 50. Each
 * step opens a new context, so every check reads what was actually saved, and BooksAsync reads the
 * stock, the amount owed and the cash after each step. The services are built again for each
 * context through the small factory methods, all over that same context.
 */
using System.Reflection;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Tests.Services.Sales;

/// <summary>
/// A sale through the real stock and journal rails on a PostgreSQL database of its own: its totals, what the
/// customer owes and the stock it takes; a return against it; and cancelling both back to where they started.
/// </summary>
public class SaleAndReturnTests : IAsyncLifetime
{
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// Static, so every test and every seed row shares one business and one user.
    /// </summary>
    private static readonly Guid Biz = Guid.NewGuid(), User = Guid.NewGuid();
    /// <summary>
    /// The same object is passed wherever the services and the interceptor ask for tenant or user
    /// information.
    /// </summary>
    private static readonly FixedTenantContext Tenant = new(Biz, User);
    private readonly string _name = "bp_sales_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Ids of the seeded rows, kept so that later contexts can build requests and queries.
    /// </summary>
    private Guid _wh, _unit, _rice, _customer, _cash;
    private DateOnly _today;

    /// <summary>
    /// Each context carries the auditing save interceptor, with a fake cache and new branch-posting
    /// and change-set objects.
    /// </summary>
    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString)
        .AddInterceptors(new AuditableEntitySaveChangesInterceptor(Tenant, Tenant, Fake<ICacheService>.Create(), new BranchPostingState(), new AuditChangeSet()))
        .Options, Tenant);

    public async Task InitializeAsync()
    {
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        await db.Database.EnsureCreatedAsync();
        db.Add(new BusinessPlatform.Domain.Tenancy.Business { Id = Biz, Name = "Shop", OwnerUserId = User });
        // The sale dates come from the business clock rather than the machine clock.
        _today = (await BusinessClock.TodayAsync(db, default)).Date;
        // All accounts are debit-normal asset control accounts that differ only in control type;
        // the second test later looks them up by control type with SingleAsync, so each type
        // appears once.
        Account Acc(string code, ControlAccountType control) =>
            new() { BusinessId = Biz, Code = code, Name = code, Type = AccountType.Asset, NormalBalance = NormalBalance.Debit, ControlType = control, IsControl = true, IsActive = true };
        var cashLedger = Acc("1000", ControlAccountType.CashAndBank);
        db.Accounts.AddRange(cashLedger, Acc("1100", ControlAccountType.AccountsReceivable), Acc("1200", ControlAccountType.Inventory),
            Acc("2100", ControlAccountType.OutputTax), Acc("4000", ControlAccountType.Sales), Acc("5000", ControlAccountType.Cogs),
            Acc("5100", ControlAccountType.Shrinkage));
        var wh = new Warehouse { BusinessId = Biz, Name = "Shop", IsDefault = true };
        var unit = new Unit { BusinessId = Biz, Name = "Piece", Symbol = "pc" };
        var rice = new Product { BusinessId = Biz, Name = "Rice", BaseUnitId = unit.Id, CostPrice = 50, SalePrice = 100 };
        var customer = new Party { BusinessId = Biz, Name = "Rahim", Kind = PartyKind.Customer };
        var cash = new FinancialAccount { BusinessId = Biz, Name = "Cash", Type = FinancialAccountType.Cash, LedgerAccountId = cashLedger.Id };
        // The walk-in party is found later through IsSystemWalkIn for the theory's unpaid walk-in
        // case.
        db.AddRange(wh, unit, rice, customer, cash, new Party { BusinessId = Biz, Name = "Walk-in", Kind = PartyKind.Customer, IsSystemWalkIn = true });
        (_wh, _unit, _rice, _customer, _cash) = (wh.Id, unit.Id, rice.Id, customer.Id, cash.Id);
        // Ten in stock at 50 each.
        var stock = await Inventory(db).ApplyAsync(rice.Id, null, wh.Id, null, StockMovementType.OpeningStock, 10, 50,
            null, null, null, _today, default);
        // Every later figure assumes these ten pieces are in stock, so a failed opening movement
        // stops the setup here.
        Assert.True(stock.IsSuccess);
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    /// <summary>
    /// Each call builds its own journal service, and that builds its own numbering service, all on
    /// the given context.
    /// </summary>
    private InventoryService Inventory(AppDbContext db) => new(db, Tenant, Journal(db));
    private static JournalService Journal(AppDbContext db) => new(db, Tenant, Numbering(db), Branch());
    private static NumberingService Numbering(AppDbContext db) => new(db, Tenant, Tenant, Fake<IEditionInfo>.Create());

    // One branch that may do everything; VAT 10% on top of the price.
    private static IBranchAccess Branch() => Fake<IBranchAccess>.Create((name, args) => name switch
    {
        "GetAsync" => Task.FromResult(new BusinessPlatform.Application.Branches.BranchAccess(null, null)),
        "ResolvePostingWarehouseAsync" => Task.FromResult(Result.Success(((Guid?)args[0]) ?? Guid.Empty)),
        "ForWarehouseAsync" or "ForAccountAsync" => Task.FromResult(Result.Success(Guid.Empty)),
        _ => null,
    });
    /// <summary>
    /// Only GetAsync is answered; the 10m and TaxComputation.Exclusive give the 10% tax on top of
    /// the price that the tests' totals assume, and with no rounding the results stay exact.
    /// </summary>
    private static ISettingsService Settings() => Fake<ISettingsService>.Create((name, _) => name == "GetAsync"
        ? Task.FromResult(new BusinessSettingsDto(false, false, false, false, false, true, 10m, TaxComputation.Exclusive,
            RoundingMode.None, 0m, 0m, 2, "BDT", ""))
        : null);

    /// <summary>
    /// The user directory gives an empty name map; the entitlement, payment and permission fakes
    /// answer every call with a default value.
    /// </summary>
    private SalesService Sales(AppDbContext db) => new(db, Numbering(db), Inventory(db), Journal(db), Settings(),
        Fake<IUserDirectory>.Create((n, _) => n == "GetDisplayNamesAsync" ? Task.FromResult<IReadOnlyDictionary<Guid, string>>(new Dictionary<Guid, string>()) : null),
        Tenant, Branch(), Fake<IEntitlementService>.Create(), Fake<IPaymentService>.Create(), Fake<IUserPermissions>.Create(),
        new CreditLimitScope(), new HttpContextAccessor());
    private SalesReturnService Returns(AppDbContext db) => new(db, Numbering(db), Inventory(db), Journal(db), Settings(), Branch(), Tenant);

    /// <summary>
    /// One rice line at 100 each with a 20 discount on the bill; a payment from the cash account is
    /// added only when paid is above zero.
    /// </summary>
    private CreateSalesInvoice Sale(decimal qty, decimal paid, Guid? party = null) => new(party ?? _customer, _wh, _today, SaleType.Credit,
        [new SalesLineInput(_rice, null, _unit, "", qty, 100m)], paid > 0 ? [new SalesPaymentInput(_cash, PaymentMethod.Cash, paid)] : null,
        DocumentDiscount: 20m);

    /// <summary>
    /// Stock is summed over all of the product's balance rows; the owed amount and the cash come
    /// from the customer's and the cash account's stored balances.
    /// </summary>
    private async Task<(decimal Stock, decimal Owed, decimal Cash)> BooksAsync()
    {
        await using var db = Db();
        return (await db.StockBalances.Where(b => b.ProductId == _rice).SumAsync(b => b.QtyBase),
            await db.Parties.Where(p => p.Id == _customer).Select(p => p.Balance).SingleAsync(),
            await db.FinancialAccounts.Where(a => a.Id == _cash).Select(a => a.CurrentBalance).SingleAsync());
    }

    [Fact]
    public async Task A_sale_and_a_return_against_it_post_and_cancel_back()
    {
        // 4 × 100 less a 20 bill discount, plus 10% VAT on 380: 418, of which 200 is paid now.
        SalesInvoiceDto sale;
        // Each step uses its own context, so nothing tracked in memory carries into the next step.
        await using (var db = Db()) sale = AssertOk(await Sales(db).CreateAsync(Sale(4, 200), default));
        // The cost of 200 is the four pieces at the opening cost of 50.
        Assert.Equal((400m, 20m, 38m, 418m, 200m, 200m), (sale.SubTotal, sale.DiscountTotal, sale.TaxTotal, sale.GrandTotal, sale.PaidAmount, sale.CogsTotal));
        Assert.Equal(DocumentStatus.PartiallyPaid, sale.Status);
        // Traced: stock 10 − 4 = 6, owed 418 − 200 = 218, and cash holds the 200 paid.
        Assert.Equal((6m, 218m, 200m), await BooksAsync());

        // One comes back at what the bill charged for it (95 after its share of the discount, + 9.50 VAT),
        // which settles part of what the bill still owes.
        SalesReturnDto ret;
        await using (var db = Db())
            ret = AssertOk(await Returns(db).CreateAsync(new CreateSalesReturn(null, null, sale.Id, _today,
                [new SalesReturnLineInput(_rice, null, _unit, null, 1, 100m)]), default));
        // The whole 104.5 is a credit note and no cash is refunded, because the bill still owed
        // 218, more than the return is worth.
        Assert.Equal((95m, 9.5m, 104.5m, 104.5m, 0m), (ret.SubTotal, ret.TaxTotal, ret.GrandTotal, ret.CreditNote, ret.CashRefunded));
        // Traced: stock 6 + 1 = 7, owed 218 − 104.5 = 113.5, and the cash is unchanged at 200.
        Assert.Equal((7m, 113.5m, 200m), await BooksAsync());
        await using (var db = Db())
        {
            var inv = await db.SalesInvoices.SingleAsync(i => i.Id == sale.Id);
            // The bill's open due matches the customer's balance of 113.5.
            Assert.Equal((113.5m, DocumentStatus.PartiallyReturned), (inv.OpenDue, inv.Status));
            // The lower-case search still finds the bill.
            var due = await Sales(db).ListAsync(new PageRequest(Filter: "due", Search: "rahim"), default);
            Assert.Equal((1, "Cash", 104.5m), (due.Total, due.Items[0].PaymentSummary, due.Items[0].ReturnSettled));
            // A bill with a live return can't be voided; more than is left can't come back.
            Assert.Equal(ErrorKind.Conflict, (await Sales(db).CancelAsync(sale.Id, new CancelDocument(), default)).Error.Kind);
            // Three are left on the bill, so asking for four back fails validation.
            Assert.Equal(ErrorKind.Validation, (await Returns(db).CreateAsync(new CreateSalesReturn(null, null, sale.Id, _today,
                [new SalesReturnLineInput(_rice, null, _unit, null, 4, 100m)]), default)).Error.Kind);
        }

        // Cancelling the return first brings the books back to their state right after the sale.
        await using (var db = Db()) Assert.True((await Returns(db).CancelAsync(ret.Id, new CancelDocument("wrong item"), default)).IsSuccess);
        Assert.Equal((6m, 218m, 200m), await BooksAsync());
        // With the return cancelled, the bill can now be voided, and the books return to the
        // opening 10 in stock with nothing owed or held.
        await using (var db = Db()) Assert.True((await Sales(db).CancelAsync(sale.Id, new CancelDocument("mistake"), default)).IsSuccess);
        Assert.Equal((10m, 0m, 0m), await BooksAsync());
        await using (var db = Db())
        {
            Assert.Equal(DocumentStatus.Cancelled, (await db.SalesInvoices.SingleAsync(i => i.Id == sale.Id)).Status);
            // Every voucher nets out: the sale, the return and their reversals.
            Assert.Equal(0m, await db.JournalLines.SumAsync(l => l.Debit - l.Credit));
            // Two postings, the sale and the return, plus one reversal of each.
            Assert.Equal((4, 2), (await db.JournalEntries.CountAsync(), await db.JournalEntries.CountAsync(j => j.IsReversal)));
        }
    }

    [Fact]
    public async Task A_cancelled_return_whose_goods_leave_at_another_cost_moves_no_money()
    {
        // One comes back at 50; three more come in at 150 and nine are sold, so most of it leaves dearer.
        SalesInvoiceDto sale;
        SalesReturnDto ret;
        // Nothing is paid, so no step in this test should touch cash.
        await using (var db = Db()) sale = AssertOk(await Sales(db).CreateAsync(Sale(4, 0), default));
        await using (var db = Db())
            ret = AssertOk(await Returns(db).CreateAsync(new CreateSalesReturn(null, null, sale.Id, _today,
                [new SalesReturnLineInput(_rice, null, _unit, null, 1, 100m)]), default));
        await using (var db = Db())
        {
            // Traced: 10 − 4 sold + 1 returned = 7, and these 3 at 150 make 10.
            Assert.True((await Inventory(db).ApplyAsync(_rice, null, _wh, null, StockMovementType.OpeningStock, 3, 150,
                null, null, null, _today, default)).IsSuccess);
            await db.SaveChangesAsync();
        }
        // Nine more are sold, which leaves one piece in stock.
        await using (var db = Db()) AssertOk(await Sales(db).CreateAsync(Sale(9, 0), default));

        // The return's piece now goes out of a stock that was bought at different costs.
        await using (var db = Db()) Assert.True((await Returns(db).CancelAsync(ret.Id, new CancelDocument(), default)).IsSuccess);
        await using (var db = Db())
        {
            var cash = await db.Accounts.Where(a => a.ControlType == ControlAccountType.CashAndBank).Select(a => a.Id).SingleAsync();
            var shrink = await db.Accounts.Where(a => a.ControlType == ControlAccountType.Shrinkage).Select(a => a.Id).SingleAsync();
            // No cash ever moved, so the cash ledger nets to zero even after the cancellation.
            Assert.Equal(0m, await db.JournalLines.Where(l => l.AccountId == cash).SumAsync(l => l.Debit - l.Credit));
            // The gap between the returned piece's cost and the cost it now leaves at is posted to
            // shrinkage.
            Assert.NotEqual(0m, await db.JournalLines.Where(l => l.AccountId == shrink).SumAsync(l => l.Debit - l.Credit));
        }
    }

    [Fact]
    public async Task A_return_against_a_line_discount_comes_back_at_the_discounted_price()
    {
        // 4 × 100 less 10% on the line, plus 10% VAT on 360: 396.
        SalesInvoiceDto sale;
        // Traced: the discount is 10% of 400, or 40; the tax is 10% of 360, or 36; the total is
        // 396.
        await using (var db = Db()) sale = AssertOk(await Sales(db).CreateAsync(new CreateSalesInvoice(_customer, _wh, _today, SaleType.Credit,
            [new SalesLineInput(_rice, null, _unit, "", 4, 100m, DiscountPercent: 10m)]), default));
        Assert.Equal((40m, 36m, 396m), (sale.DiscountTotal, sale.TaxTotal, sale.GrandTotal));

        // Asked back at the list price, one comes back at the 90 the bill charged for it, + 9 VAT.
        SalesReturnDto ret;
        await using (var db = Db())
            ret = AssertOk(await Returns(db).CreateAsync(new CreateSalesReturn(null, null, sale.Id, _today,
                [new SalesReturnLineInput(_rice, null, _unit, null, 1, 100m)]), default));
        // Traced: one piece at 90, tax of 9, total 99.
        Assert.Equal((90m, 9m, 99m), (ret.SubTotal, ret.TaxTotal, ret.GrandTotal));
    }

    [Theory]
    // More than is in stock; a walk-in who doesn't pay in full; more paid than the bill.
    [InlineData(11, 418, false, ErrorKind.Conflict)]
    [InlineData(4, 100, true, ErrorKind.Validation)]
    [InlineData(4, 500, false, ErrorKind.Validation)]
    public async Task A_sale_that_cant_be_made_writes_nothing(decimal qty, decimal paid, bool walkIn, ErrorKind error)
    {
        Guid? party = null;
        await using (var db = Db())
        {
            if (walkIn) party = await db.Parties.Where(p => p.IsSystemWalkIn).Select(p => p.Id).SingleAsync();
            var r = await Sales(db).CreateAsync(Sale(qty, paid, party), default);
            Assert.Equal(error, r.Error.Kind);
        }
        // The opening figures are unchanged, which shows the failed call wrote nothing.
        Assert.Equal((10m, 0m, 0m), await BooksAsync());
    }

    [Fact]
    public void A_return_measures_a_catalogued_pack_by_the_catalogue_not_the_documents_rate()
    {
        Guid piece = Guid.NewGuid(), box = Guid.NewGuid();
        var rice = new Product { Name = "Rice", BaseUnitId = piece };
        var units = new List<ProductUnit> { new() { ProductId = rice.Id, UnitId = box, ConversionToBase = 12m } };
        var onDocument = new Dictionary<(Guid, Guid?, Guid), decimal> { [(rice.Id, null, box)] = 10m };
        // PackSize is looked up by name in the infrastructure assembly and called through
        // reflection.
        var packSize = typeof(UnitConverter).Assembly.GetType("BusinessPlatform.Infrastructure.Services.PackSize")!;

        var conv = packSize.GetMethod("Resolve")!.Invoke(null, [onDocument, rice, units, null, box])!;
        var baseQty = (decimal)packSize.GetMethod("ToBase")!.Invoke(null, [onDocument, rice.Id, null, box, 3m, conv])!;

        // Three boxes at the catalogue's 12 give 36; the document's rate of 10 would have given
        // 30.
        Assert.Equal(36m, baseQty);
    }

    private static T AssertOk<T>(Result<T> r)
    {
        // On failure the service's error message becomes the assertion message.
        Assert.True(r.IsSuccess, r.IsFailure ? r.Error.Message : null);
        return r.Value;
    }

    private static async Task Admin(string sql)
    {
        // Runs through the built-in postgres database, because a database cannot be created or
        // dropped over a connection to itself.
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }

    /// <summary>Stand-in for a collaborator: answers what the handler knows, and a default for the rest.</summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// By default the handler answers nothing, so every call falls through to the default
        /// values in Invoke.
        /// </summary>
        private Func<string, object?[], object?> _on = (_, _) => null;

        public static T Create(Func<string, object?[], object?>? on = null)
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            // The proxy object is this Fake<T>, so the cast sets the handler on that very proxy.
            if (on is not null) ((Fake<T>)(object)proxy)._on = on;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // A non-null answer from the handler is used as it is, so a handler cannot return null
            // on purpose; a null answer falls through to the defaults below.
            if (_on(method!.Name, args ?? []) is { } answer) return answer;
            var type = method.ReturnType;
            if (type == typeof(void)) return null;
            if (type == typeof(Task)) return Task.CompletedTask;
            // A Task<X> result is built by calling Task.FromResult<X> through reflection, so for
            // example Task<bool> comes back as a completed task holding false, and a reference
            // type comes back holding null.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner)
                    .Invoke(null, [inner.IsValueType ? Activator.CreateInstance(inner) : null]);
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
