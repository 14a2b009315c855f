/*
 * Registers a Postgres-backed AegisDbContext on an AegisBuilder. The connection string is resolved
 * once, preferring the explicit argument, then options, then a named configuration entry. Each
 * context then gets its options from the singleton provider, plus the save-changes interceptor
 * when one is registered.
 */
using Aegis.Security.AspNetCore.Bootstrap;
using Aegis.Security.Core.Enums;
using Aegis.Security.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Aegis.Security.Database.Postgres;

public static class AegisPostgresExtensions
{
    public static AegisBuilder UsePostgres(this AegisBuilder builder, string? connectionString = null)
    {
        builder.Services.AddSingleton<IAegisDbProvider, PostgresAegisDbProvider>();
        // Resolved at registration, so a missing string throws during startup rather than when a
        // context is first created.
        var cs = ResolveConnectionString(builder, connectionString);
        builder.Services.AddDbContext<AegisDbContext>((sp, b) => {
            sp.GetRequiredService<IAegisDbProvider>().Configure(b, cs);
            // GetService rather than GetRequiredService, so contexts still build without an
            // interceptor.
            var interceptor = sp.GetService<AegisSaveChangesInterceptor>();
            if (interceptor is not null) b.AddInterceptors(interceptor);
        });
        return builder;
    }
    private static string ResolveConnectionString(AegisBuilder builder, string? overrideCs)
    {
        if (!string.IsNullOrWhiteSpace(overrideCs)) return overrideCs;
        if (!string.IsNullOrWhiteSpace(builder.Options.Database.ConnectionString)) return builder.Options.Database.ConnectionString!;
        // Builds a separate service provider from the registrations made so far, only to read
        // IConfiguration.
        var cfg = builder.Services.BuildServiceProvider().GetService<IConfiguration>();
        var fromCfg = cfg?.GetConnectionString(builder.Options.Database.ConnectionStringName);
        if (fromCfg is null) throw new InvalidOperationException("No Postgres connection string configured. Set Aegis:Database:ConnectionString or pass it to UsePostgres(...).");
        return fromCfg;
    }
}
