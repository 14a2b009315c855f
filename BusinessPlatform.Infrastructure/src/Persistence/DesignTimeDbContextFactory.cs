/*
 * Builds an AppDbContext for EF Core design-time tooling such as migrations. It connects through
 * an Npgsql data source whose connection string comes from the BP_CONNECTION environment variable,
 * with a localhost default when that is unset.
 */
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Persistence;

public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var connString = Environment.GetEnvironmentVariable("BP_CONNECTION")
            ?? "Host=localhost;Port=5432;Database=business_platform;Username=postgres;Password=postgres";
        var dsb = new NpgsqlDataSourceBuilder(connString);
        dsb.EnableDynamicJson(null!, null!);
        var dataSource = dsb.Build();

        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseNpgsql(dataSource, npg => npg.MigrationsAssembly(typeof(DesignTimeDbContextFactory).Assembly.FullName))
            .Options;
        return new AppDbContext(options, new FixedTenantContext(Guid.Empty, Guid.Empty));
    }
}
