/*
 * Supplies the Npgsql-specific EF Core setup used by the Aegis context. Configure points the
 * options at Postgres, loads migrations from this assembly and records them in the
 * aegis.__AegisMigrationsHistory table. It also retries transient failures. ApplyConventions
 * rewrites the built model so DateTimeOffset columns become timestamptz and byte[] RowVersion
 * columns become plain bytea.
 */
using Aegis.Security.Core.Enums;
using Aegis.Security.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Aegis.Security.Database.Postgres {
    public sealed class PostgresAegisDbProvider : IAegisDbProvider {
        public DbProvider Provider => DbProvider.Postgres;
        // Migrations live NEXT TO this provider — never inside Aegis.Security.Database.
        public string MigrationsAssembly =>
            typeof(PostgresAegisDbProvider).Assembly.GetName().Name!;

        public void Configure(DbContextOptionsBuilder builder, string connectionString)
            => builder.UseNpgsql(connectionString, o => {
                o.MigrationsAssembly(MigrationsAssembly);
                o.MigrationsHistoryTable("__AegisMigrationsHistory", "aegis");
                // Up to five retries of transient failures, using Npgsql's default delay.
                o.EnableRetryOnFailure(5);
            });

        public void ApplyConventions(ModelBuilder model) {
            // PG has a real timestamptz type — never fall back to plain timestamp.
            foreach (var p in model.Model.GetEntityTypes().SelectMany(t => t.GetProperties())
                                   .Where(p => p.ClrType == typeof(DateTimeOffset) || p.ClrType == typeof(DateTimeOffset?)))
                p.SetColumnType("timestamptz");

            // Matches by both name and type, so a RowVersion property of any other type keeps its
            // mapping.
            foreach (var p in model.Model.GetEntityTypes().SelectMany(t => t.GetProperties())
                                   .Where(p => p.Name == "RowVersion"
                                               && p.ClrType == typeof(byte[])))
            {
                // EF will not compare this column in UPDATE or DELETE statements, nor expect the
                // database to produce it.
                p.IsConcurrencyToken = false;
                p.ValueGenerated = ValueGenerated.Never;      // the interceptor owns the token
                p.SetColumnType("bytea");
            }
        }
    }
}
