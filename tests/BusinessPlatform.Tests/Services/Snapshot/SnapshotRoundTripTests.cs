/*
 * Runs a real PostgreSQL round trip of business snapshots. Each test instance creates its own
 * source database and seeds it with two businesses, each with a setting, a party, a warehouse and
 * an invoice. It then exports one business to a memory stream. The test imports that stream either
 * into a second fresh database or back over the source, and then reads the rows back in a new
 * context. Both databases are dropped after each test, once pooled connections are cleared. The
 * snapshot service is built by hand from a context, a data source on the same database, an
 * in-memory distributed cache and a proxy for the business service.
 */
using System.Reflection;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Npgsql;

namespace BusinessPlatform.Tests.Services.Snapshot;

/// <summary>
/// A business backup (.bsnap) taken by ExportAsync and put back by ImportAsync: into a fresh
/// database, and over the same business, keeping the tables the caller names.
/// </summary>
public class SnapshotRoundTripTests : IAsyncLifetime
{
    /// <summary>
    /// The server comes from BP_TEST_PG when it is set, else from a local default, and it names no
    /// database.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// Biz is the business backed up. Other shares the source database, so the tests can see that
    /// it stays out of the backup and is refused as a restore target.
    /// </summary>
    private static readonly Guid Biz = Guid.NewGuid(), Other = Guid.NewGuid(), Owner = Guid.NewGuid();
    // Tab, newline, backslash and quote all have to survive COPY's text format.
    private const string Tricky = "Rahim \"R\"\tKhan\\\nline two";
    /// <summary>
    /// Each test instance gets its own pair of database names, created and dropped around that one
    /// test.
    /// </summary>
    private readonly string _source = "bp_snap_a_" + Guid.NewGuid().ToString("N");
    private readonly string _target = "bp_snap_b_" + Guid.NewGuid().ToString("N");

    private string Conn(string db) => new NpgsqlConnectionStringBuilder(Server) { Database = db }.ConnectionString;

    private AppDbContext Db(string db) => new(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(Conn(db)).Options,
        new FixedTenantContext(Biz, Owner));

    /// <summary>
    /// The snapshot service gets a data source on the same database as its context, a cache held in
    /// memory, and a proxy whose every call completes at once.
    /// </summary>
    private BusinessSnapshotService Snapshots(string db) => new(Db(db), NpgsqlDataSource.Create(Conn(db)),
        new DistributedCacheService(new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()))),
        DispatchProxy.Create<IBusinessService, NoOp>());

    private async Task CreateAsync(string name)
    {
        await Admin($"CREATE DATABASE \"{name}\"");
        await using var db = Db(name);
        await db.Database.EnsureCreatedAsync();
        // EnsureCreated keeps no migration history; a migrated database always has one.
        await db.Database.ExecuteSqlRawAsync("CREATE TABLE \"__EFMigrationsHistory\" (\"MigrationId\" varchar(150) PRIMARY KEY, \"ProductVersion\" varchar(32) NOT NULL)");
    }

    public async Task InitializeAsync()
    {
        await CreateAsync(_source);
        await using var src = Db(_source);
        // Both businesses get the same rows: setting seq:invoice of 7, a party, a default
        // warehouse and a confirmed invoice S-1 of 100. Only Biz's party carries the Tricky name.
        foreach (var (id, name) in new[] { (Biz, "Karim Store"), (Other, "Other Shop") })
        {
            src.Businesses.Add(new Business { Id = id, Name = name, OwnerUserId = Owner });
            src.BusinessSettings.Add(new BusinessSetting { BusinessId = id, Key = "seq:invoice", Value = "7" });
            var party = new Party { BusinessId = id, Name = id == Biz ? Tricky : "Someone else", Kind = PartyKind.Customer, IsActive = true };
            var store = new Warehouse { BusinessId = id, Name = "Main", IsActive = true, IsDefault = true };
            src.AddRange(party, store);
            src.SalesInvoices.Add(new SalesInvoice { BusinessId = id, Number = "S-1", PartyId = party.Id, WarehouseId = store.Id,
                Date = new DateOnly(2025, 6, 15), Status = DocumentStatus.Confirmed, GrandTotal = 100m, SubTotal = 100m, EmiMarkupPercent = 0m });
        }
        await src.SaveChangesAsync();
    }

    public async Task DisposeAsync()
    {
        // Pooled connections from the tests would keep the databases in use. Clearing them first,
        // together with FORCE, lets the drops go through.
        NpgsqlConnection.ClearAllPools();
        foreach (var name in new[] { _source, _target })
            await Admin($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
    }

    [Fact]
    public async Task A_backup_restores_into_a_fresh_database_under_the_caller_with_only_its_own_business()
    {
        var file = new MemoryStream();
        var header = await Snapshots(_source).ExportAsync(Biz, file);
        file.Position = 0;
        var newOwner = Guid.NewGuid();
        await CreateAsync(_target);

        // Restored with asOwner into an empty database, the business takes newOwner, while the
        // header from the export still names the first Owner.
        var restored = await Snapshots(_target).ImportAsync(file, Biz, newOwner, null, default, asOwner: true);

        Assert.Equal(("Karim Store", Owner), (restored.BusinessName, header.OwnerUserId));
        await using var db = Db(_target);
        // SingleAsync on each table proves that only Biz's rows came across and none of Other's.
        var business = await db.Businesses.IgnoreQueryFilters().SingleAsync();
        Assert.Equal((Biz, "Karim Store", newOwner), (business.Id, business.Name, business.OwnerUserId));
        Assert.Equal(Tricky, (await db.Parties.IgnoreQueryFilters().SingleAsync()).Name);
        var invoice = await db.SalesInvoices.IgnoreQueryFilters().SingleAsync();
        Assert.Equal(("S-1", 100m, Biz), (invoice.Number, invoice.GrandTotal, invoice.BusinessId));
        Assert.Equal("7", (await db.BusinessSettings.IgnoreQueryFilters().SingleAsync()).Value);
    }

    [Fact]
    public async Task Restoring_over_the_business_brings_the_backup_back_but_keeps_the_named_tables()
    {
        var snapshots = Snapshots(_source);
        var file = new MemoryStream();
        await snapshots.ExportAsync(Biz, file);
        // After the backup, the business is renamed, its setting moved to 9 and a second party
        // added, so each change shows whether the restore undid it.
        await using (var db = Db(_source))
        {
            (await db.Businesses.SingleAsync(b => b.Id == Biz)).Name = "Renamed";
            (await db.BusinessSettings.IgnoreQueryFilters().SingleAsync(s => s.BusinessId == Biz)).Value = "9";
            db.Parties.Add(new Party { BusinessId = Biz, Name = "Added later", Kind = PartyKind.Customer, IsActive = true });
            await db.SaveChangesAsync();
        }

        file.Position = 0;
        // Only the businesses table is named to keep, so every other table of Biz is put back from
        // the file.
        await snapshots.ImportAsync(file, Biz, Owner, null, default, tables: ["businesses"]);

        await using var check = Db(_source);
        Assert.Equal("Renamed", (await check.Businesses.SingleAsync(b => b.Id == Biz)).Name);
        Assert.Equal("7", (await check.BusinessSettings.IgnoreQueryFilters().SingleAsync(s => s.BusinessId == Biz)).Value);
        Assert.Equal([Tricky], await check.Parties.IgnoreQueryFilters().Where(p => p.BusinessId == Biz).Select(p => p.Name).ToListAsync());
        // Two invoices remain: Biz's restored S-1 and Other's untouched S-1.
        Assert.Equal(2, await check.SalesInvoices.IgnoreQueryFilters().CountAsync());

        // A backup of one business is never restored over another.
        file.Position = 0;
        await Assert.ThrowsAsync<BusinessSnapshotException>(() => snapshots.ImportAsync(file, Other, Owner, null, default));
    }

    /// <summary>
    /// Runs one statement over the bare server string, outside both test databases, so DROP
    /// DATABASE is never issued from inside the database it drops.
    /// </summary>
    private static async Task Admin(string sql)
    {
        await using var conn = new NpgsqlConnection(Server);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    public class NoOp : DispatchProxy
    {
        /// <summary>
        /// Every call returns a completed Task, whatever the method, so the business service does
        /// nothing here.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => Task.CompletedTask;
    }
}
