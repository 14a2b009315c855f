/*
 * Checks the business database's EF Core migrations on a live PostgreSQL server. One test migrates
 * a fresh database, builds a second one straight from the model's create script, and compares the
 * two catalogues row by row as text. The other test migrates up to a named migration, seeds rows,
 * then applies the next one and checks its data clean-up. Each test creates databases with random
 * names through the postgres maintenance database and drops them in finally, so a failed assertion
 * still removes them.
 */
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql;

namespace BusinessPlatform.Tests.Migrations;

/// <summary>
/// The business database's migrations, applied to an empty PostgreSQL database, must leave the
/// schema the model itself creates. Reads its server from BP_TEST_PG.
/// </summary>
public class MigrationsTests
{
    /// <summary>
    /// Falls back to a local server with default credentials when BP_TEST_PG is unset. Context, Run
    /// and Schema each replace its Database part.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    // Made by raw SQL in AddSmsCreditsAndOneTimeCodes and, as that migration says, kept outside the model.
    private static readonly string[] OutsideModel = ["index account_profiles ix_account_profiles_email_lower "];

    [Fact]
    public async Task Migrating_an_empty_database_builds_the_models_schema()
    {
        // Guid format N gives 32 lowercase hex digits, so the names need no quoting in CREATE
        // DATABASE.
        string migrated = "bp_mig_" + Guid.NewGuid().ToString("N"), created = "bp_model_" + Guid.NewGuid().ToString("N");
        // Admin splits this on semicolons and runs each statement as its own command on the
        // postgres database.
        await Admin($"CREATE DATABASE {migrated}; CREATE DATABASE {created};");
        try
        {
            await using (var db = Context(migrated))
            {
                await db.Database.MigrateAsync();
                // After MigrateAsync nothing may be pending, every known migration must be
                // recorded as applied in the same order, and the model must match the last
                // snapshot.
                Assert.Empty(await db.Database.GetPendingMigrationsAsync());
                Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
                Assert.False(db.Database.HasPendingModelChanges(), "the model differs from the migrations' snapshot");
            }
            // This database never sees migrations. Its schema is the create script EF Core
            // generates from the current model.
            await using (var db = Context(created))
                await Run(created, db.Database.GenerateCreateScript());

            var fromMigrations = await Schema(migrated);
            var fromModel = await Schema(created);
            // missing holds rows only the model's database has. extra holds rows only the migrated
            // one has, minus every default row and the raw-SQL index. A migrated column keeps its
            // back-fill default, yet a default the model declares still shows up under missing.
            var missing = fromModel.Except(fromMigrations).ToList();
            var extra = fromMigrations.Except(fromModel)
                .Where(r => !r.StartsWith("default ") && !OutsideModel.Any(r.StartsWith)).ToList();
            // Both lists go into the message, so a failure shows the whole difference at once.
            Assert.True(missing.Count == 0 && extra.Count == 0,
                "schema differs from the model's:\n- missing: " + string.Join("\n  ", missing) + "\n+ extra: " + string.Join("\n  ", extra));
        }
        finally
        {
            // WITH (FORCE) ends open connections first, including pooled ones this test's contexts
            // may still hold.
            await Admin($"DROP DATABASE IF EXISTS {migrated} WITH (FORCE); DROP DATABASE IF EXISTS {created} WITH (FORCE);");
        }
    }

    [Fact]
    public async Task Consignment_key_migration_collapses_numbers_differing_in_case_to_the_latest_row()
    {
        string database = "bp_mig_" + Guid.NewGuid().ToString("N");
        await Admin($"CREATE DATABASE {database}");
        try
        {
            await using var db = Context(database);
            var migrator = db.GetService<IMigrator>();
            // Stops at this migration so rows can be inserted in the shape the table had before
            // the consignment-key migration.
            await migrator.MigrateAsync("20260925042641_AddDueReminderSms");
            // The same consignment imported twice; the earlier row has the higher id.
            await Run(database, """
                INSERT INTO courier_consignments ("Id", "BusinessId", "Courier", "ConsignmentNo", "PhoneValid", "Outcome", "OutcomeRank",
                    "CodAmount", "DeliveryCharge", "CodCharge", "CreatedAtUtc", "CreatedByUserId")
                VALUES ('00000000-0000-0000-0000-000000000002', '00000000-0000-0000-0000-00000000000b', 1, 'ab1', false, 0, 0, 0, 0, 0, '2026-09-01', '00000000-0000-0000-0000-000000000000'),
                       ('00000000-0000-0000-0000-000000000001', '00000000-0000-0000-0000-00000000000b', 1, 'AB1', false, 0, 0, 0, 0, 0, '2026-09-02', '00000000-0000-0000-0000-000000000000')
                """);
            // Applies only the next target. Per the assertion, ab1 and AB1 collapse to one row,
            // and the row kept is AB1: it has the later CreatedAtUtc, though the lower id.
            await migrator.MigrateAsync("20260925135526_AddFCommerceConsignmentKey");
            // SqlQueryRaw<string> maps a scalar from a column named Value, hence the alias.
            Assert.Equal(["AB1"], await db.Database.SqlQueryRaw<string>("""SELECT "ConsignmentNo" AS "Value" FROM courier_consignments""").ToListAsync());
        }
        finally
        {
            await Admin($"DROP DATABASE IF EXISTS {database} WITH (FORCE)");
        }
    }

    /// <summary>
    /// Builds a context on its own Npgsql data source. Dynamic JSON is enabled, migrations come
    /// from AppDbContext's assembly, and the tenant context has empty business and user ids.
    /// </summary>
    private static AppDbContext Context(string database)
    {
        var source = new NpgsqlDataSourceBuilder(new NpgsqlConnectionStringBuilder(Server) { Database = database }.ConnectionString);
        source.EnableDynamicJson();
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseNpgsql(source.Build(), npg => npg.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName))
            .Options;
        return new AppDbContext(options, new FixedTenantContext(Guid.Empty, Guid.Empty));
    }

    private static async Task Admin(string sql)
    {
        foreach (var statement in sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            await Run("postgres", statement);
    }

    private static async Task Run(string database, string sql)
    {
        // Opens a new connection per call, so each statement runs in its own session.
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = database }.ConnectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Tables, columns (type, null-ness, model defaults), indexes and constraints, order-free.
    /// A column added later sits at the end of its table and AddColumn leaves the default it
    /// back-filled with, so column order and the defaults of a migrated database are not compared;
    /// a default the model declares is.
    /// </summary>
    private static async Task<HashSet<string>> Schema(string database)
    {
        // Each row is one text line led by its kind (column, default, index or constraint) and its
        // table; the default prefix is what the extra filter keys on. attnum > 0 skips system
        // columns, attisdropped skips dropped ones, and relkind r keeps ordinary tables. Column,
        // index and constraint rows leave out the migrations history table.
        const string sql = """
            SELECT 'column ' || c.relname || '.' || a.attname || ' ' || format_type(a.atttypid, a.atttypmod) || CASE WHEN a.attnotnull THEN ' not null' ELSE '' END
              FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
             WHERE n.nspname = 'public' AND c.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped AND c.relname <> '__EFMigrationsHistory'
            UNION ALL
            SELECT 'default ' || c.relname || '.' || a.attname || ' ' || pg_get_expr(d.adbin, d.adrelid)
              FROM pg_attrdef d JOIN pg_attribute a ON a.attrelid = d.adrelid AND a.attnum = d.adnum
              JOIN pg_class c ON c.oid = d.adrelid JOIN pg_namespace n ON n.oid = c.relnamespace
             WHERE n.nspname = 'public'
            UNION ALL
            SELECT 'index ' || tablename || ' ' || indexname || ' ' || indexdef FROM pg_indexes
             WHERE schemaname = 'public' AND tablename <> '__EFMigrationsHistory'
            UNION ALL
            SELECT 'constraint ' || c.relname || ' ' || k.conname || ' ' || pg_get_constraintdef(k.oid)
              FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace
             WHERE n.nspname = 'public' AND c.relname <> '__EFMigrationsHistory'
            """;
        // A set, so row order and exact duplicates do not matter to the comparison.
        var rows = new HashSet<string>();
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = database }.ConnectionString);
        await conn.OpenAsync();
        await using var reader = await new NpgsqlCommand(sql, conn).ExecuteReaderAsync();
        while (await reader.ReadAsync())
            rows.Add(reader.GetString(0));
        return rows;
    }
}
