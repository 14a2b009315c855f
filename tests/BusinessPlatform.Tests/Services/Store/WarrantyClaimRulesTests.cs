/*
 * Exercises the warranty claim service end to end against a throwaway PostgreSQL database per test
 * instance. InitializeAsync seeds a business, an inventory control account, a warehouse and a TV
 * product. It also seeds a customer, a vendor, and a sale with a twelve-month warranty record on
 * serial SN1, and puts five units into stock at 50 each through the inventory service. The claim
 * service is internal, so it is created by reflection and given numbering, inventory, journal and
 * branch collaborators built on the same context. After each step a test reads the books back in a
 * fresh context: stock on hand for the TV, and the balance on warranty claims receivable accounts.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using BusinessPlatform.Tests.AegisApplication;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Tests.Services.Store;

/// <summary>
/// A warranty claim on its own PostgreSQL database: one open claim per unit, a vendor must be a supplier, a
/// replacement from stock takes a unit out and opens a claim on the vendor that the vendor's unit coming back
/// closes, and an out-of-warranty unit is replaced only when the desk allows it.
/// </summary>
public class WarrantyClaimRulesTests : IAsyncLifetime
{
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// One fixed tenant serves the contexts, the interceptor, numbering and journal, so every row
    /// and posting belongs to Biz and User.
    /// </summary>
    private static readonly Guid Biz = Guid.NewGuid(), User = Guid.NewGuid();
    private static readonly FixedTenantContext Tenant = new(Biz, User);
    private readonly string _name = "bp_warranty_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// These hold the ids of the seeded warehouse, TV, customer, vendor and warranty record, set in
    /// InitializeAsync for the tests to use.
    /// </summary>
    private Guid _wh, _tv, _customer, _vendor, _record;

    /// <summary>
    /// Each context gets a new save interceptor with its own branch posting state and audit change
    /// set, plus a fake cache, so nothing carries over between contexts.
    /// </summary>
    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString)
        .AddInterceptors(new AuditableEntitySaveChangesInterceptor(Tenant, Tenant, Fake<ICacheService>.New().Object, new BranchPostingState(), new AuditChangeSet()))
        .Options, Tenant);

    public async Task InitializeAsync()
    {
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        await db.Database.EnsureCreatedAsync();
        db.Add(new BusinessPlatform.Domain.Tenancy.Business { Id = Biz, Name = "Shop", OwnerUserId = User });
        // The sale, the warranty start and the opening stock all use the business's today from
        // BusinessClock. The warranty runs a year from that day, so a claim made now falls inside
        // it.
        var today = (await BusinessClock.TodayAsync(db, default)).Date;
        db.Accounts.Add(new Account { BusinessId = Biz, Code = "1200", Name = "Stock", Type = AccountType.Asset, NormalBalance = NormalBalance.Debit, ControlType = ControlAccountType.Inventory, IsControl = true, IsActive = true });
        var wh = new Warehouse { BusinessId = Biz, Name = "Shop", IsDefault = true };
        var unit = new Unit { BusinessId = Biz, Name = "Piece", Symbol = "pc" };
        var tv = new Product { BusinessId = Biz, Name = "TV", BaseUnitId = unit.Id, CostPrice = 50, SalePrice = 100 };
        var customer = new Party { BusinessId = Biz, Name = "Rahim", Kind = PartyKind.Customer };
        var vendor = new Party { BusinessId = Biz, Name = "Maker Ltd", Kind = PartyKind.Vendor };
        var sale = new SalesInvoice { BusinessId = Biz, Number = "S-1", PartyId = customer.Id, WarehouseId = wh.Id, Date = today };
        // SalesInvoiceLineId is a fresh id with no line behind it. The claim reaches the TV and
        // serial SN1 through this record.
        var record = new WarrantyRecord { BusinessId = Biz, SalesInvoiceId = sale.Id, SalesInvoiceLineId = Guid.NewGuid(), ProductId = tv.Id,
            Serial = "SN1", Unit = WarrantyUnit.Months, Duration = 12, StartDate = today, StartAtUtc = DateTimeOffset.UtcNow, EndDate = today.AddYears(1) };
        db.AddRange(wh, unit, tv, customer, vendor, sale, record);
        (_wh, _tv, _customer, _vendor, _record) = (wh.Id, tv.Id, customer.Id, vendor.Id, record.Id);
        // Five in stock at 50 each.
        Assert.True((await new InventoryService(db, Tenant, Journal(db)).ApplyAsync(tv.Id, null, wh.Id, null!, StockMovementType.OpeningStock,
            5, 50, null, null, null, today, default)).IsSuccess);
        // One save stores the seeded rows together with whatever the opening stock movement added.
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    private static JournalService Journal(AppDbContext db) => new(db, Tenant, Numbering(db), Branch());
    private static NumberingService Numbering(AppDbContext db) => new(db, Tenant, Tenant, Fake<IEditionInfo>.New().Object);

    /// <summary>
    /// GetAsync answers with an access built from two nulls. ResolvePostingWarehouseAsync returns
    /// the warehouse it is given, or Guid.Empty for none, so stock moves in the warehouse the call
    /// names.
    /// </summary>
    private static IBranchAccess Branch()
    {
        var branch = Fake<IBranchAccess>.New();
        branch.On["GetAsync"] = _ => new BusinessPlatform.Application.Branches.BranchAccess(null, null);
        branch.On["ResolvePostingWarehouseAsync"] = a => Result.Success(((Guid?)a[0]) ?? Guid.Empty);
        return branch.Object;
    }

    // The service is internal to the infrastructure; it is built the way the container builds it.
    private static IWarrantyClaimService Claims(AppDbContext db) => (IWarrantyClaimService)Activator.CreateInstance(
        typeof(InventoryService).Assembly.GetType("BusinessPlatform.Infrastructure.Services.WarrantyClaimService")!,
        db, Numbering(db), new InventoryService(db, Tenant, Journal(db)), Journal(db), Branch())!;

    /// <summary>
    /// A fresh context reads only what was saved. Stock sums QtyBase over the TV's balances, and
    /// OwedByVendor is debit less credit on accounts whose control type is
    /// WarrantyClaimsReceivable, none of which is seeded here.
    /// </summary>
    private async Task<(decimal Stock, decimal OwedByVendor)> BooksAsync()
    {
        await using var db = Db();
        return (await db.StockBalances.Where(b => b.ProductId == _tv).SumAsync(b => b.QtyBase),
            await db.JournalLines.Where(l => db.Accounts.Any(a => a.Id == l.AccountId && a.ControlType == ControlAccountType.WarrantyClaimsReceivable))
                .SumAsync(l => l.Debit - l.Credit));
    }

    [Fact]
    public async Task A_claim_replaced_from_stock_is_made_good_by_the_vendor()
    {
        await using var db = Db();
        var claims = Claims(db);
        // Made from the warranty record alone, the claim takes its serial SN1 from it and is
        // within warranty.
        var claim = Ok(await claims.CreateAsync(new CreateWarrantyClaim("No picture", WarrantyRecordId: _record), default));
        Assert.Equal((WarrantyClaimStatus.Received, false, "SN1"), (claim.Status, claim.OutOfWarranty, claim.Serial));
        Assert.Equal(new[] { "send", "replace", "deliver", "reject" }, claim.NextSteps);
        // The same unit can't be claimed twice while the first claim is open.
        Assert.Equal(ErrorKind.Conflict, (await claims.CreateAsync(new CreateWarrantyClaim("Again", WarrantyRecordId: _record), default)).Error.Kind);
        // Only a supplier can take the unit.
        Assert.Equal(ErrorKind.Validation, (await claims.SendToVendorAsync(claim.Id, new SendClaimToVendor(_customer), default)).Error.Kind);
        // The vendor party is accepted and the claim moves to SentToVendor.
        Assert.Equal(WarrantyClaimStatus.SentToVendor, Ok(await claims.SendToVendorAsync(claim.Id, new SendClaimToVendor(_vendor), default)).Status);

        // A unit from the shelf goes to the customer at its stock cost, which the vendor now owes.
        claim = Ok(await claims.ReplaceFromStockAsync(claim.Id, new ReplaceClaimFromStock(_wh), default));
        Assert.Equal((true, 50m, 50m), (claim.ReplacedFromStock, claim.ReplacementCost, claim.ReceivableAmount));
        // Once the unit is replaced, reject and send leave the steps, and back, vendor-reject and
        // undo-replace appear.
        Assert.Equal(new[] { "back", "vendor-reject", "deliver", "undo-replace" }, claim.NextSteps);
        // Stock falls from 5 to 4, and the vendor owes the 50 the replacement cost.
        Assert.Equal((4m, 50m), await BooksAsync());
        // Reject is a conflict now that the shop has already replaced the unit.
        Assert.Equal(ErrorKind.Conflict, (await claims.RejectAsync(claim.Id, new RejectClaim(), default)).Error.Kind);

        // The vendor's unit comes back into stock and settles what it owed.
        claim = Ok(await claims.BackFromVendorAsync(claim.Id, new ClaimBackFromVendor(true, _wh), default));
        Assert.Equal((WarrantyClaimStatus.BackFromVendor, true, 0m), (claim.Status, claim.VendorUnitReceived, claim.ReceivableAmount));
        // Stock returns to 5 and the receivable to 0, and delivery then closes the claim as
        // Replaced.
        Assert.Equal((5m, 0m), await BooksAsync());
        Assert.Equal(WarrantyClaimStatus.Delivered, Ok(await claims.DeliverAsync(claim.Id, new DeliverClaim(WarrantyResolution.Replaced), default)).Status);
    }

    [Fact]
    public async Task An_out_of_warranty_unit_is_replaced_only_when_allowed_and_the_cost_stays_with_the_shop()
    {
        await using var db = Db();
        var claims = Claims(db);
        // No warranty covers it: the desk names the customer, the item and the serial.
        var claim = Ok(await claims.CreateAsync(new CreateWarrantyClaim("Cracked", Serial: "sn9", PartyId: _customer, ProductId: _tv), default));
        Assert.True(claim.OutOfWarranty);
        // Without AllowOutOfWarranty the replacement is a validation error. With it, the unit
        // leaves stock at its cost of 50, but the vendor owes nothing.
        Assert.Equal(ErrorKind.Validation, (await claims.ReplaceFromStockAsync(claim.Id, new ReplaceClaimFromStock(_wh), default)).Error.Kind);
        claim = Ok(await claims.ReplaceFromStockAsync(claim.Id, new ReplaceClaimFromStock(_wh, AllowOutOfWarranty: true), default));
        Assert.Equal((50m, 0m), (claim.ReplacementCost, claim.ReceivableAmount));
        Assert.Equal((4m, 0m), await BooksAsync());
        // Taking the replacement back puts the unit on the shelf again.
        Assert.False(Ok(await claims.UndoStepAsync(claim.Id, new UndoClaimStep("replace"), default)).ReplacedFromStock);
        // Undoing the replacement brings stock back to 5, and the receivable stays at 0.
        Assert.Equal((5m, 0m), await BooksAsync());
    }

    /// <summary>
    /// Fails the test with the result's error message when the result failed, and otherwise returns
    /// its value.
    /// </summary>
    private static T Ok<T>(Result<T> r)
    {
        Assert.True(r.IsSuccess, r.IsFailure ? r.Error.Message : null);
        return r.Value;
    }

    private static async Task Admin(string sql)
    {
        // Connects to the postgres maintenance database rather than the test one, so it can create
        // or drop that database.
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }
}
