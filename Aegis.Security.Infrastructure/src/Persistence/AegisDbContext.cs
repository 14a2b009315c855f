/*
 * Defines the EF Core context for the security tables, a startup service that brings the database
 * schema up to date, and a save interceptor that stamps audit fields. The context builds its model
 * from the configuration classes in its own assembly under the "aegis" default schema, then lets
 * the injected database provider adjust conventions. When AutoMigrate is on, the hosted service
 * resolves the provider and context from a new scope, applies pending migrations or falls back to
 * EnsureCreated, and then runs additive steps that add missing columns and policy tables. The
 * interceptor runs before every SaveChanges call, turning deletes of AegisEntity<Guid> rows into
 * soft deletes and stamping timestamps, the user id and the tenant id.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Options;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data.Common;

namespace Aegis.Security.Infrastructure.Persistence;

public class AegisDbContext : DbContext
{
    /// <summary>
    /// Used by OnModelCreating, so the provider has to be resolvable whenever the model is first
    /// built.
    /// </summary>
    private readonly IAegisDbProvider _provider;
    private readonly ITenantContext _tenant;

    public AegisDbContext(DbContextOptions<AegisDbContext> options, IAegisDbProvider provider,
        ITenantContext tenant) : base(options)
    {
        _provider = provider;
        _tenant = tenant;
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access and returns the context's set for that
    /// entity type, so no DbSet fields are stored.
    /// </summary>
    public DbSet<AegisUser> Users => Set<AegisUser>();
    public DbSet<AegisRole> Roles => Set<AegisRole>();
    public DbSet<AegisPermission> Permissions => Set<AegisPermission>();
    public DbSet<AegisClaim> Claims => Set<AegisClaim>();
    public DbSet<AegisModule> Modules => Set<AegisModule>();
    public DbSet<AegisMenu> Menus => Set<AegisMenu>();
    public DbSet<AegisRoute> Routes => Set<AegisRoute>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
    public DbSet<ExternalLogin> ExternalLogins => Set<ExternalLogin>();
    public DbSet<LoginAttempt> LoginAttempts => Set<LoginAttempt>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<UserPermission> UserPermissions => Set<UserPermission>();
    public DbSet<UserClaim> UserClaims => Set<UserClaim>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<RoleClaim> RoleClaims => Set<RoleClaim>();
    public DbSet<MenuRole> MenuRoles => Set<MenuRole>();
    public DbSet<MenuPermission> MenuPermissions => Set<MenuPermission>();
    public DbSet<RoutePermission> RoutePermissions => Set<RoutePermission>();
    public DbSet<RouteRole> RouteRoles => Set<RouteRole>();
    public DbSet<AegisPolicy> Policies => Set<AegisPolicy>();
    public DbSet<AegisPolicyRule> PolicyRules => Set<AegisPolicyRule>();
    public DbSet<RoutePolicy> RoutePolicies => Set<RoutePolicy>();
    public DbSet<MenuPolicy> MenuPolicies => Set<MenuPolicy>();
    public DbSet<RolePolicy> RolePolicies => Set<RolePolicy>();

    /// <summary>
    /// The default schema is set first so that configurations which name no schema map into
    /// "aegis". The provider's conventions run last, after every configuration in the assembly has
    /// been registered.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.HasDefaultSchema("aegis");
        b.ApplyConfigurationsFromAssembly(typeof(AegisDbContext).Assembly);
        _provider.ApplyConventions(b);
    }
}

/// <summary>Hosted service that applies pending EF migrations at startup (if enabled).</summary>
public sealed class AegisMigrationHostedService : IHostedService
{
    /// <summary>
    /// The hosted service is created outside any request scope, so it creates its own scope to
    /// resolve the scoped provider and context.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly AegisOptions _opts;
    private readonly ILogger<AegisMigrationHostedService> _log;

    public AegisMigrationHostedService(IServiceScopeFactory scopes, IOptions<AegisOptions> opts, ILogger<AegisMigrationHostedService> log)
    { _scopes = scopes; _opts = opts.Value; _log = log; }

    public async Task StartAsync(CancellationToken ct)
    {
        // With AutoMigrate off, nothing touches the database at startup, including the schema
        // evolution steps below.
        if (!_opts.AutoMigrate) return;
        using var scope = _scopes.CreateScope();
        var provider = scope.ServiceProvider.GetRequiredService<IAegisDbProvider>();
        // NullAegisDbProvider marks that no provider was chosen on the builder, so startup fails
        // here with a message naming the Use* methods instead of failing later inside EF.
        if (provider is NullAegisDbProvider)
            throw new InvalidOperationException("No Aegis database provider has been configured. Call UseSqlServer/UsePostgres/UseMySql/UseSqlite/UseOracle on the AegisBuilder.");
        var db = scope.ServiceProvider.GetRequiredService<AegisDbContext>();

        // Try migrations first, fallback to EnsureCreated if database provider doesn't support migrations
        var migrating = false;
        try
        {
            // An InvalidOperationException from this call is treated as "no migrations support"
            // and falls back to EnsureCreated below; one from MigrateAsync propagates.
            var pending = await db.Database.GetPendingMigrationsAsync(ct);
            // When nothing is pending, EnsureCreatedAsync only builds the schema if the database
            // does not already have it. The evolution step at the end handles columns and tables
            // added afterwards.
            if (pending.Any())
            {
                _log.LogInformation("Aegis: applying {Count} pending migrations.", pending.Count());
                // The flag is set before MigrateAsync starts, so the catch filter below stops
                // matching. A failed migration then surfaces instead of being followed by
                // EnsureCreated on a partly migrated database.
                migrating = true;
                await db.Database.MigrateAsync(ct);
            }
            else
            {
                // No pending migrations, but ensure database exists with correct schema
                await db.Database.EnsureCreatedAsync(ct);
                _log.LogInformation("Aegis: database is up-to-date.");
            }
        }
        catch (InvalidOperationException) when (!migrating)
        {
            // Fallback to EnsureCreated
            await db.Database.EnsureCreatedAsync(ct);
        }

        // SCHEMA EVOLUTION: Add new columns if database was created before they were added
        await ApplySchemaEvolutionAsync(db, provider.Provider, ct);
    }

    /// <summary>
    /// Nothing is held between start and stop, so stopping has nothing to release.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Apply schema evolution for columns added after initial deployment.
    /// This is idempotent and checks if column already exists before adding.</summary>
    private async Task ApplySchemaEvolutionAsync(AegisDbContext db, DbProvider provider, CancellationToken ct)
    {
        // The five type strings passed to each call are positional, in this order: SQLite,
        // Postgres, SQL Server, MySQL, Oracle. For example, IsFrontend becomes BIT on SQL Server
        // and TINYINT(1) on MySQL. The steps run in sequence, so an exception skips every later
        // step and is only logged.
        try
        {
            // Routes.IsFrontend - Add if missing
            await AddColumnIfMissingAsync(db, provider, "Routes", "IsFrontend", "INTEGER NOT NULL DEFAULT 0",
                "BOOLEAN NOT NULL DEFAULT FALSE", "BIT NOT NULL DEFAULT 0", "TINYINT(1) NOT NULL DEFAULT 0",
                "NUMBER(1) DEFAULT 0 NOT NULL", ct);

            // Users.DisplayName - Add if missing
            await AddColumnIfMissingAsync(db, provider, "Users", "DisplayName", "TEXT NULL",
                "VARCHAR(256) NULL", "NVARCHAR(256) NULL", "VARCHAR(256) NULL", "NVARCHAR2(256) NULL", ct);

            // Users.AvatarUrl - Add if missing
            await AddColumnIfMissingAsync(db, provider, "Users", "AvatarUrl", "TEXT NULL",
                "VARCHAR(1024) NULL", "NVARCHAR(1024) NULL", "VARCHAR(1024) NULL", "NVARCHAR2(1024) NULL", ct);

            // RefreshTokens.DeviceName - Add if missing
            await AddColumnIfMissingAsync(db, provider, "RefreshTokens", "DeviceName", "TEXT NULL",
                "VARCHAR(128) NULL", "NVARCHAR(128) NULL", "VARCHAR(128) NULL", "NVARCHAR2(128) NULL", ct);

            // Policies tables - Add if missing
            await EnsurePolicyTablesAsync(db, provider, ct);

            // Reached only when every column step and the policy-table step completed without
            // throwing.
            _log.LogDebug("Aegis: schema evolution complete.");
        }
        catch (Exception ex)
        {
            // A failure here is logged as a warning and swallowed, so the application keeps
            // starting even if the schema is incomplete.
            _log.LogWarning(ex, "Aegis: schema evolution step failed. " +
                "If this persists, recreate the database or add the missing columns manually.");
        }
    }

    /// <summary>Creates policy tables if they don't exist.</summary>
    private static async Task EnsurePolicyTablesAsync(AegisDbContext db, DbProvider provider, CancellationToken ct)
    {
        // With no provider selected there is no dialect to build SQL for, so no tables are
        // created.
        if (provider == DbProvider.NotSelected)
            return;

        // Only SQLite gets explicit DDL, and every statement uses IF NOT EXISTS so rerunning it is
        // harmless. Policies is created first because PolicyRules and the three link tables
        // reference it. The link tables also reference Routes, Menus and Roles, which the
        // migration or EnsureCreated step above must already have created.
        var createSql = provider switch
        {
            DbProvider.Sqlite => new[] {
                @"CREATE TABLE IF NOT EXISTS ""Policies"" (
                    ""Id"" TEXT PRIMARY KEY,
                    ""Name"" TEXT NOT NULL,
                    ""DisplayName"" TEXT NOT NULL,
                    ""Description"" TEXT NULL,
                    ""Effect"" TEXT NOT NULL,
                    ""Combinator"" TEXT NOT NULL,
                    ""Priority"" INTEGER NOT NULL DEFAULT 0,
                    ""IsActive"" INTEGER NOT NULL DEFAULT 1,
                    ""IsSystem"" INTEGER NOT NULL DEFAULT 0,
                    ""TenantId"" TEXT NULL,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""CreatedBy"" TEXT NULL,
                    ""UpdatedAt"" TEXT NULL,
                    ""UpdatedBy"" TEXT NULL,
                    ""RowVersion"" BLOB NULL,
                    ""IsDeleted"" INTEGER NOT NULL DEFAULT 0,
                    ""DeletedAt"" TEXT NULL,
                    ""DeletedBy"" TEXT NULL)",
                @"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Policies_TenantId_Name"" ON ""Policies"" (""TenantId"", ""Name"")",
                @"CREATE TABLE IF NOT EXISTS ""PolicyRules"" (
                    ""Id"" TEXT PRIMARY KEY,
                    ""PolicyId"" TEXT NOT NULL,
                    ""RuleType"" TEXT NOT NULL,
                    ""Operator"" TEXT NOT NULL,
                    ""Attribute"" TEXT NULL,
                    ""ExpectedValue"" TEXT NOT NULL,
                    ""Order"" INTEGER NOT NULL DEFAULT 0,
                    ""TenantId"" TEXT NULL,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""CreatedBy"" TEXT NULL,
                    ""UpdatedAt"" TEXT NULL,
                    ""UpdatedBy"" TEXT NULL,
                    ""RowVersion"" BLOB NULL,
                    ""IsDeleted"" INTEGER NOT NULL DEFAULT 0,
                    ""DeletedAt"" TEXT NULL,
                    ""DeletedBy"" TEXT NULL,
                    FOREIGN KEY (""PolicyId"") REFERENCES ""Policies""(""Id"") ON DELETE CASCADE)",
                @"CREATE INDEX IF NOT EXISTS ""IX_PolicyRules_PolicyId_Order"" ON ""PolicyRules"" (""PolicyId"", ""Order"")",
                @"CREATE TABLE IF NOT EXISTS ""RoutePolicies"" (
                    ""RouteId"" TEXT NOT NULL,
                    ""PolicyId"" TEXT NOT NULL,
                    PRIMARY KEY (""RouteId"", ""PolicyId""),
                    FOREIGN KEY (""RouteId"") REFERENCES ""Routes""(""Id"") ON DELETE CASCADE,
                    FOREIGN KEY (""PolicyId"") REFERENCES ""Policies""(""Id"") ON DELETE CASCADE)",
                @"CREATE INDEX IF NOT EXISTS ""IX_RoutePolicies_PolicyId"" ON ""RoutePolicies"" (""PolicyId"")",
                @"CREATE TABLE IF NOT EXISTS ""MenuPolicies"" (
                    ""MenuId"" TEXT NOT NULL,
                    ""PolicyId"" TEXT NOT NULL,
                    PRIMARY KEY (""MenuId"", ""PolicyId""),
                    FOREIGN KEY (""MenuId"") REFERENCES ""Menus""(""Id"") ON DELETE CASCADE,
                    FOREIGN KEY (""PolicyId"") REFERENCES ""Policies""(""Id"") ON DELETE CASCADE)",
                @"CREATE INDEX IF NOT EXISTS ""IX_MenuPolicies_PolicyId"" ON ""MenuPolicies"" (""PolicyId"")",
                @"CREATE TABLE IF NOT EXISTS ""RolePolicies"" (
                    ""RoleId"" TEXT NOT NULL,
                    ""PolicyId"" TEXT NOT NULL,
                    PRIMARY KEY (""RoleId"", ""PolicyId""),
                    FOREIGN KEY (""RoleId"") REFERENCES ""Roles""(""Id"") ON DELETE CASCADE,
                    FOREIGN KEY (""PolicyId"") REFERENCES ""Policies""(""Id"") ON DELETE CASCADE)",
                @"CREATE INDEX IF NOT EXISTS ""IX_RolePolicies_PolicyId"" ON ""RolePolicies"" (""PolicyId"")"
            },
            _ => Array.Empty<string>() // Other providers handled by migrations
        };

        // For every provider other than SQLite, the code only probes for the Policies table and
        // leaves the rest to EnsureCreated.
        if (createSql.Length == 0)
        {
            // Check if Policies table exists by trying to select from it (LIMIT 0 is lightweight)
            var tableExists = true;
            try
            {
                // Schema-qualified as aegis."Policies". Any exception from the probe, whatever its
                // cause, counts as "table missing".
                await db.Database.ExecuteSqlRawAsync(@"SELECT 1 FROM aegis.""Policies"" LIMIT 0", ct);
            }
            catch
            {
                tableExists = false;
            }

            if (!tableExists)
            {
                await db.Database.EnsureCreatedAsync(ct);
            }
            return;
        }

        // Each statement runs on its own and its failure is swallowed, so one failing CREATE does
        // not stop the indexes and tables after it.
        foreach (var sql in createSql)
        {
            try
            {
                await db.Database.ExecuteSqlRawAsync(sql, ct);
            }
            catch
            {
                // Table may already exist, ignore
            }
        }
    }

    /// <summary>Add column only if table.column doesn't exist (provider-specific check).</summary>
    private static async Task AddColumnIfMissingAsync(
        AegisDbContext db,
        DbProvider provider,
        string table,
        string column,
        string sqliteType,
        string postgresType,
        string sqlServerType,
        string mysqlType,
        string oracleType,
        CancellationToken ct)
    {
        // Check if column exists
        var columnExists = await ColumnExistsAsync(db, provider, table, column, ct);
        if (columnExists)
        {
            // Column already exists (e.g., created by migrations), skip
            return;
        }

        // Column doesn't exist, add it
        if (provider == DbProvider.NotSelected) return;

        // Builds one ALTER statement per provider. For Users.DisplayName on Postgres it yields
        // ALTER TABLE "aegis"."Users" ADD COLUMN IF NOT EXISTS "DisplayName" VARCHAR(256) NULL.
        // The Postgres, MySQL and SQL Server forms also check for the column themselves. The
        // SQLite and Oracle forms do not, and rely on the ColumnExistsAsync result.
        var sql = provider switch
        {
            DbProvider.Sqlite =>
                $@"ALTER TABLE ""{table}"" ADD COLUMN ""{column}"" {sqliteType}",
            DbProvider.Postgres =>
                $@"ALTER TABLE ""aegis"".""{table}"" ADD COLUMN IF NOT EXISTS ""{column}"" {postgresType}",
            DbProvider.SqlServer =>
                $@"IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('aegis.{table}') AND name = '{column}') ALTER TABLE [aegis].[{table}] ADD [{column}] {sqlServerType}",
            DbProvider.MySql =>
                $"ALTER TABLE `{table}` ADD COLUMN IF NOT EXISTS `{column}` {mysqlType}",
            DbProvider.Oracle =>
                $@"ALTER TABLE ""{table}"" ADD (""{column}"" {oracleType})",
            _ => throw new NotSupportedException($"Unknown provider: {provider}")
        };

        // Any exception here is not caught locally; it reaches the catch in
        // ApplySchemaEvolutionAsync, which also skips the remaining steps.
        await db.Database.ExecuteSqlRawAsync(sql, ct);
    }

    /// <summary>Check if table.column exists (provider-specific information schema query).</summary>
    private static async Task<bool> ColumnExistsAsync(
        AegisDbContext db,
        DbProvider provider,
        string table,
        string column,
        CancellationToken ct)
    {
        // Skip check for NotSelected provider (will be caught by caller)
        if (provider == DbProvider.NotSelected)
            return true;

        // Every failure, including an unknown provider or a failed connection open, ends in the
        // catch below and returns false, so the caller goes on to attempt the ALTER.
        try
        {
            // Provider-specific information schema query
            var checkSql = provider switch
            {
                DbProvider.Sqlite =>
                    $@"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name='{column}'",
                DbProvider.Postgres =>
                    $@"SELECT COUNT(*) FROM information_schema.columns WHERE table_schema='aegis' AND table_name='{table}' AND column_name='{column}'",
                DbProvider.SqlServer =>
                    $"SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID('aegis.{table}') AND name='{column}'",
                DbProvider.MySql =>
                    $"SELECT COUNT(*) FROM information_schema.columns WHERE table_name='{table}' AND column_name='{column}' AND table_schema=DATABASE()",
                DbProvider.Oracle =>
                    $"SELECT COUNT(*) FROM user_tab_columns WHERE table_name='{table}' AND column_name='{column}'",
                _ => throw new NotSupportedException($"Unknown provider: {provider}")
            };

            // This is the context's own connection. It is opened here only if closed, and wasOpen
            // ensures the finally block closes only a connection this method opened, leaving one
            // EF already holds open as it was.
            var conn = db.Database.GetDbConnection();
            var wasOpen = conn.State == System.Data.ConnectionState.Open;
            if (!wasOpen)
                await conn.OpenAsync(ct);

            try
            {
                // A raw ADO.NET command is used because the query returns a single scalar count
                // rather than entities.
                using var command = conn.CreateCommand();
                command.CommandText = checkSql;
                var result = await command.ExecuteScalarAsync(ct);
                // Providers return different numeric types for COUNT(*), so Convert.ToInt64
                // normalises them before the comparison. A count of 1 means the column exists.
                return Convert.ToInt64(result) > 0;
            }
            finally
            {
                if (!wasOpen)
                    await conn.CloseAsync();
            }
        }
        catch
        {
            // If check fails, assume column doesn't exist and try to add it
            return false;
        }
    }
}

/// <summary>Auto-stamps CreatedAt/UpdatedAt/DeletedAt + user, and converts deletes to soft-delete.</summary>
public sealed class AegisSaveChangesInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Supplies "now" for every timestamp, so tests can control it by substituting the clock.
    /// </summary>
    private readonly IAegisClock _clock;
    private readonly IAegisUserContext _user;
    private readonly ITenantContext _tenant;

    public AegisSaveChangesInterceptor(IAegisClock clock, IAegisUserContext user, ITenantContext tenant)
    { _clock = clock; _user = user; _tenant = tenant; }

    /// <summary>
    /// Both the async and the sync overrides call Apply, so entries are stamped whichever
    /// SaveChanges variant the caller uses.
    /// </summary>
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken ct = default)
    {
        Apply(eventData.Context);
        return base.SavingChangesAsync(eventData, result, ct);
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Apply(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    /// <summary>
    /// Runs before EF builds its commands, so every field set here is included in the same save.
    /// </summary>
    private void Apply(DbContext? ctx)
    {
        if (ctx is null) return;
        // The clock, user and tenant are read once, so every entry in one save shares the same
        // timestamp and ids.
        var now = _clock.UtcNow;
        var userId = _user.UserId;
        var tenantId = _tenant.TenantId;

        foreach (var entry in ctx.ChangeTracker.Entries())
        {
            // Only entities deriving from AegisEntity<Guid> are stamped. Any other tracked type
            // passes through untouched, so its deletes remain real deletes.
            if (entry.Entity is not Aegis.Security.Core.Entities.AegisEntity<Guid> e) continue;
            // On insert, TenantId is filled only when it is null and a tenant is resolved. An
            // explicitly set tenant is kept, and with no resolved tenant the value stays null.
            if (entry.State == EntityState.Added)
            {
                e.CreatedAt = now; e.CreatedBy = userId;
                // Tenant-scoping writes (audit) are stamped from the resolved tenant when not set explicitly.
                if (tenantId != null && e.TenantId == null) e.TenantId = tenantId;
            }
            else if (entry.State == EntityState.Modified)
            { e.UpdatedAt = now; e.UpdatedBy = userId; }
            else if (entry.State == EntityState.Deleted)
            { entry.State = EntityState.Modified; e.IsDeleted = true; e.DeletedAt = now; e.DeletedBy = userId; }
        }
    }
}
