/*
 * Tests figures that need a real database: courier sums and the sales forecast, a combo's store
 * stock, the cash book's one-time expense and its cancel, and booking clashes. Each instance
 * creates its own database from the model and seeds seven courier parcels around 10 June 2025,
 * then drops the database with FORCE. Db() returns a new context each time with the audit save
 * interceptor, so balances are read back fresh rather than from tracked entities. Services are
 * built with the nested Stub proxy, which answers every call they make to other services with
 * success.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Tests.Services.Commerce;

/// <summary>
/// The courier sums the F-Commerce tabs read (Dhaka book days, terminal-only rates, COD by
/// outcome, repeat buyers); the cash book's one-time money move (an expense leaves its account
/// once, posts the voucher its cancel reverses, and a retry records nothing twice); and the
/// booking book, where a resource is never held twice and a departure sells only its seats.
/// </summary>
public class CommerceSumsTests : IAsyncLifetime
{
    /// <summary>
    /// The default server here includes a password; BP_TEST_PG overrides it.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    private static readonly DateOnly Day = new(2025, 6, 10);
    private readonly Guid _biz = Guid.NewGuid();
    private readonly string _name = "bp_commerce_" + Guid.NewGuid().ToString("N");
    private readonly FixedTenantContext _tenant;

    public CommerceSumsTests() => _tenant = new FixedTenantContext(_biz, Guid.NewGuid());

    /// <summary>
    /// A new context on each call; Balance relies on this to read what was committed.
    /// </summary>
    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString)
        .AddInterceptors(new AuditableEntitySaveChangesInterceptor(_tenant, _tenant, Stub<ICacheService>.Create(), new BranchPostingState(), new AuditChangeSet()))
        .Options, _tenant);

    public async Task InitializeAsync()
    {
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        await db.Database.EnsureCreatedAsync();
        var n = 0;
        // The counter makes the consignment numbers and keys unique; every parcel has a fee of 60
        // and a COD charge of 5.
        CourierConsignment Parcel(string phone, CourierOutcome outcome, decimal cod, string orderedUtc, decimal fee = 60m) => new()
        {
            BusinessId = _biz, Courier = CourierProvider.Steadfast, ConsignmentNo = $"C{++n}", ConsignmentKey = $"C{n}", PhoneNormalized = phone,
            Outcome = outcome, CodAmount = cod, DeliveryCharge = fee, CodCharge = 5m, OrderedAt = DateTimeOffset.Parse(orderedUtc),
        };
        db.CourierConsignments.AddRange(
            Parcel("P1", CourierOutcome.Delivered, 1000m, "2025-06-09T19:30:00Z"),   // 01:30 in Dhaka on the 10th: in
            Parcel("P1", CourierOutcome.Delivered, 500m, "2025-06-10T06:00:00Z"),
            Parcel("P2", CourierOutcome.Returned, 800m, "2025-06-10T06:00:00Z"),
            Parcel("P3", CourierOutcome.Cancelled, 300m, "2025-06-10T07:00:00Z"),
            Parcel("P3", CourierOutcome.Shipped, 700m, "2025-06-10T08:00:00Z"),
            Parcel("P4", CourierOutcome.Pending, 200m, "2025-06-10T09:00:00Z"),
            Parcel("P2", CourierOutcome.Delivered, 9999m, "2025-06-10T18:30:00Z")); // 00:30 on the 11th: out
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    [Fact]
    public async Task Courier_sums_count_Dhaka_days_and_rate_only_finished_parcels()
    {
        await using var db = Db();
        var analytics = new FCommerceAnalyticsService(db);

        // Six parcels fall on the day: P1 at 1000 and 500 delivered, P2 at 800 returned, P3 at 300
        // cancelled, P3 at 700 shipped and P4 at 200 pending.
        var s = await analytics.SummaryAsync(Day, Day, default);

        Assert.Equal((6, 2, 2, 1, 1), (s.Parcels, s.Delivered, s.InTransit, s.Returned, s.Cancelled));
        // Four parcels are finished: two delivered and one returned give 50 and 25 percent.
        Assert.Equal((50d, 25d), (s.DeliveryRate, s.ReturnRate));        // 2 and 1 of 4 finished
        // 1000 + 500 collected, 700 + 200 pending, and 1500 over the two delivered parcels gives
        // 750.
        Assert.Equal((1500m, 900m, 750m), (s.CodCollected, s.CodPending, s.AvgParcelValue));
        // 2 delivered × (60 + 5) = 130.
        Assert.Equal(130m, s.TotalFees);                                   // charges on delivered parcels
        // P1 and P3 each have two parcels on the day; P2's second one falls on the 11th, so P2 is
        // not a repeat buyer.
        Assert.Equal((4, 2), (s.Buyers, s.RepeatBuyers));

        var repeat = await analytics.BuyersAsync(new ParcelQuery(From: Day, To: Day, Filter: "repeat"), default);
        Assert.Equal(2, repeat.Total);
        // P1 collected 1500 from two deliveries; P3 collected nothing, having one cancelled parcel
        // and one still shipped.
        Assert.Equal(new[] { ("P1", 1500m, 100d), ("P3", 0m, 0d) },
            repeat.Items.Select(b => (b.Phone, b.LifetimeCod, b.SuccessRate)).ToArray());
    }

    [Fact]
    public async Task A_forecast_over_two_years_of_deliveries_applies_the_seasons()
    {
        await using var db = Db();
        // Two years of deliveries before the June ones, so each calendar month is seen more than once.
        db.CourierConsignments.AddRange(Enumerable.Range(0, 24).Select(i => new CourierConsignment
        {
            BusinessId = _biz, Courier = CourierProvider.Steadfast, ConsignmentNo = $"H{i}", ConsignmentKey = $"H{i}", PhoneNormalized = "P9",
            Outcome = CourierOutcome.Delivered, CodAmount = 12000m, DeliveryCharge = 60m, CodCharge = 5m,
            OrderedAt = new DateTimeOffset(2023, 6, 15, 6, 0, 0, TimeSpan.Zero).AddMonths(i),
        }));
        await db.SaveChangesAsync();

        // The 24 monthly parcels run from June 2023 to May 2025, on top of the seeded June
        // parcels.
        var forecast = await new FCommerceAnalyticsService(db).ForecastAsync(default);

        Assert.Equal(12, forecast.History.Count);
        Assert.True(forecast.Seasonal);
    }

    [Fact]
    public async Task A_combo_on_the_store_page_is_in_stock_as_far_as_its_components_are()
    {
        // Ids are assigned as the objects are built, so the links between them are set before
        // anything is saved.
        await using var db = Db();
        var unit = new Unit { BusinessId = _biz, Name = "Piece", Symbol = "pc" };
        var shelf = new Category { BusinessId = _biz, Name = "Gifts" };
        var soap = new Product { BusinessId = _biz, Name = "Soap", BaseUnitId = unit.Id, CategoryId = shelf.Id };
        var kit = new Product { BusinessId = _biz, Name = "Bath kit", BaseUnitId = unit.Id, CategoryId = shelf.Id, Kind = ProductKind.Combo, ShowInStore = true, SalePrice = 90m };
        var shop = new Warehouse { BusinessId = _biz, Name = "Shop", IsDefault = true };
        // The public slug takes the end of the database name so that it is unique to each
        // instance, and the store.enabled setting is saved with it.
        db.AddRange(unit, shelf, soap, kit, shop,
            new Business { Id = _biz, Name = "Gift Shop", OwnerUserId = Guid.NewGuid(), PublicSlug = "gift-" + _name[^8..] },
            new BusinessSetting { BusinessId = _biz, Key = "store.enabled", Value = "true" },
            new ComboComponent { BusinessId = _biz, ComboProductId = kit.Id, ComponentProductId = soap.Id, Qty = 2m },
            new StockBalance { BusinessId = _biz, ProductId = soap.Id, WarehouseId = shop.Id, BatchNo = "", ReceivedOn = Day, QtyBase = 7m });
        await db.SaveChangesAsync();
        // The store needs only the database here; every other service is a stub.
        var store = new PublicService(db, Stub<IEntitlementService>.Create(), Stub<ISalesService>.Create(),
            Stub<BusinessPlatform.Application.Tenancy.ISettingsService>.Create(), Stub<INumberingService>.Create(),
            Stub<BusinessPlatform.Application.Public.IPublicLinkTokens>.Create(), Stub<BusinessPlatform.Application.Notifications.IPushSender>.Create());

        var page = await store.StoreAsync("gift-" + _name[^8..], null, null, 1, default);

        Assert.True(page.IsSuccess, page.Error.Message);
        var listed = Assert.Single(page.Value.Products);
        // 7 soaps at 2 per kit is 3.5, which is listed as 3 kits.
        Assert.Equal((true, 3m), (listed.InStock, listed.StockQty));   // seven soaps make three kits of two
    }

    [Fact]
    public async Task An_expense_moves_its_account_once_and_its_cancel_moves_it_back()
    {
        await using var db = Db();
        // The till starts at 500.
        var till = new FinancialAccount { BusinessId = _biz, Name = "Till", Type = FinancialAccountType.Cash, LedgerAccountId = Guid.NewGuid(), CurrentBalance = 500m };
        var rent = new CashbookCategory { BusinessId = _biz, Name = "Rent", Kind = CashbookKind.Expense, LedgerAccountId = Guid.NewGuid() };
        db.AddRange(till, rent);
        await db.SaveChangesAsync();
        var journal = Stub<IJournalService>.Create();
        var expenses = new ExpenseService(db, Stub<INumberingService>.Create(), journal, Stub<IEntitlementService>.Create(),
            _tenant, Stub<IBranchAccess>.Create(), Stub<ICapitalService>.Create());
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // 100 plus 15, 115 in all, leaves the till; both calls send the same ClientRef.
        var input = new CreateCashbookEntry(CashbookKind.Expense, rent.Id, till.Id, today, 100m, 15m, ClientRef: Guid.NewGuid());

        var made = await expenses.CreateAsync(input, default);
        // The retry returns the first entry, Confirmed, and the till moves only once: 500 − 115 =
        // 385, not 270.
        var again = await expenses.CreateAsync(input, default);

        Assert.True(made.IsSuccess, made.Error.Message);
        Assert.Equal((made.Value.Id, DocumentStatus.Confirmed), (again.Value.Id, again.Value.Status));
        Assert.Equal(385m, await Balance(till.Id));
        // The proxy is cast back to its Stub type through object to read the lines it recorded;
        // one post means the retry posted nothing.
        var posted = Assert.Single(((Stub<IJournalService>)(object)journal).Posted);
        // The voucher debits rent 115 and credits the till's ledger 115.
        Assert.Equal(new[] { (rent.LedgerAccountId!.Value, 115m, 0m), (till.LedgerAccountId, 0m, 115m) },
            posted.Select(l => (l.AccountId, l.Debit, l.Credit)).ToArray());

        var cancelled = await expenses.CancelAsync(made.Value.Id, "typed twice", default);

        Assert.Equal(DocumentStatus.Cancelled, cancelled.Value.Status);
        Assert.Equal(500m, await Balance(till.Id));
        // The cancel returns the till to 500, and a second cancel of the same entry fails.
        Assert.True((await expenses.CancelAsync(made.Value.Id, null!, default)).IsFailure);
    }

    [Fact]
    public async Task A_resource_is_never_booked_twice_and_a_departure_sells_only_its_seats()
    {
        await using var db = Db();
        var unit = new Unit { BusinessId = _biz, Name = "Hour", Symbol = "h" };
        var service = new Product { BusinessId = _biz, Name = "Hire", BaseUnitId = unit.Id, IsService = true };
        var guest = new Party { BusinessId = _biz, Name = "Karim", Kind = PartyKind.Customer };
        BookableResource Resource(string name, ResourceType type, int capacity) => new() { BusinessId = _biz, Code = name, Name = name, Type = type, Capacity = capacity };
        var room = Resource("Room 1", ResourceType.Room, 1);
        var court = Resource("Court A", ResourceType.Field, 1);
        var bus = Resource("Bus 7", ResourceType.Vehicle, 3);
        var n = 0;
        Booking Held(BookableResource r, DateOnly? checkOut, TimeOnly? start, TimeOnly? end, decimal units) => new()
        {
            BusinessId = _biz, Number = $"B{++n}", PartyId = guest.Id, ProductId = service.Id, ResourceId = r.Id, CheckIn = Day,
            CheckOut = checkOut, StartTime = start, EndTime = end, Units = units, Status = BookingStatus.Confirmed,
        };
        // Seeded bookings: the room for the 10th to the 12th, the court from 10:00 to 11:00, and 2
        // of the bus's 3 seats at 9:00.
        db.AddRange(unit, service, guest, room, court, bus,
            Held(room, Day.AddDays(2), null, null, 2), Held(court, null, new(10, 0), new(11, 0), 1), Held(bus, null, new(9, 0), null, 2));
        await db.SaveChangesAsync();
        var bookings = new BookingService(db, Stub<INumberingService>.Create(), _tenant, Stub<IEntitlementService>.Create(),
            Stub<ISalesService>.Create(), Stub<IPaymentService>.Create(), Stub<IPartyService>.Create(), Stub<IUserPermissions>.Create());

        // The refused ones first: nothing they try is kept, so the allowed ones meet the same book.
        (BookableResource Where, int In, int? Out, TimeOnly? From, TimeOnly? To, decimal Units, bool Ok)[] cases =
        [
            (room, 1, 3, null, null, 2, false),              // overlaps the 10th-12th stay
            (court, 0, null, new(10, 30), new(11, 30), 1, false),
            (bus, 0, null, new(9, 0), null, 2, false),       // 2 taken of 3
            (room, 2, 4, null, null, 2, true),               // arrives on the day the stay leaves
            (court, 0, null, new(11, 0), new(12, 0), 1, true),
            (bus, 0, null, new(9, 0), null, 1, true),
        ];
        // In and Out are day offsets from the 10th; a null Out means a booking within one day.
        foreach (var c in cases)
        {
            var made = await bookings.CreateBookingAsync(new CreateBooking(guest.Id, service.Id, c.Where.Id, Day.AddDays(c.In),
                c.Out is { } o ? Day.AddDays(o) : null, c.Units, 100m, null, c.From, c.To), default);
            // Each case's name and day are in the message, so a failure shows which one broke.
            Assert.True(c.Ok == made.IsSuccess, $"{c.Where.Name} {c.In}: {made.Error.Message}");
            // Refusals must be conflicts, not any other kind of error.
            if (!c.Ok) Assert.Equal(ErrorKind.Conflict, made.Error.Kind);
        }
    }

    private async Task<decimal> Balance(Guid accountId)
    {
        await using var db = Db();
        // Read through a new context, so the value is the saved balance.
        return await db.FinancialAccounts.Where(a => a.Id == accountId).Select(a => a.CurrentBalance).SingleAsync();
    }

    private static async Task Admin(string sql)
    {
        // The postgres database is used because the test database is the one being created or
        // dropped.
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }

    /// <summary>A stand-in that succeeds quietly: no plan limits, no branch scope, one voucher
    /// number, and the journal lines it was asked to post.</summary>
    public class Stub<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Journal lines from each PostAsync call, in the order the calls were made.
        /// </summary>
        public List<IReadOnlyList<JournalLineInput>> Posted { get; } = [];

        public static T Create() => DispatchProxy.Create<T, Stub<T>>();

        /// <summary>
        /// Answers by return type; any other type throws NotSupportedException naming the method.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            // The sixth argument of PostAsync holds the journal lines.
            if (method.Name == nameof(IJournalService.PostAsync)) Posted.Add((IReadOnlyList<JournalLineInput>)args![5]!);
            if (type == typeof(void)) return null;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type == typeof(Task<Result>)) return Task.FromResult(Result.Success());
            // Each number call returns a new random value beginning "N-".
            if (type == typeof(Task<string>)) return Task.FromResult("N-" + Guid.NewGuid().ToString("N")[..8]);
            if (type == typeof(Task<bool>)) return Task.FromResult(true);
            if (type == typeof(Task<Error?>)) return Task.FromResult<Error?>(null);
            // An EntitlementDto with its constructor skipped, so every field keeps its default.
            if (type == typeof(Task<EntitlementDto>))
                return Task.FromResult((EntitlementDto)RuntimeHelpers.GetUninitializedObject(typeof(EntitlementDto)));
            throw new NotSupportedException(method.Name);
        }
    }
}
