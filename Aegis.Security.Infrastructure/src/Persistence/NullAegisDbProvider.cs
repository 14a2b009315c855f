using Aegis.Security.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace Aegis.Security.Infrastructure.Persistence;

/// <summary>
/// Default provider until the host calls UsePostgres (or another Use... method) on the AegisBuilder;
/// the migration service refuses to start while it is in place.
/// </summary>
public sealed class NullAegisDbProvider : IAegisDbProvider
{
    public DbProvider Provider => DbProvider.NotSelected;

    public string MigrationsAssembly => typeof(NullAegisDbProvider).Assembly.GetName().Name!;

    public void Configure(DbContextOptionsBuilder builder, string connectionString) =>
        throw new InvalidOperationException("No Aegis database provider has been configured. Call UsePostgres on the AegisBuilder.");

    public void ApplyConventions(ModelBuilder model) { }
}
