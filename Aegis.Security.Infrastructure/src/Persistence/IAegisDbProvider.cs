using Aegis.Security.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace Aegis.Security.Infrastructure.Persistence;

/// <summary>
/// Abstracts the actual ORM/driver wiring so the same domain stores work on different
/// database engines.
/// </summary>
public interface IAegisDbProvider
{
    /// <summary>
    /// This identifies the engine the implementation targets.
    /// </summary>
    DbProvider Provider { get; }

    /// <summary>
    /// Migrations assembly to be passed to the provider-specific options builder.
    /// </summary>
    string MigrationsAssembly { get; }

    /// <summary>
    /// This registers the engine-specific driver for the given connection string on the options
    /// builder.
    /// </summary>
    void Configure(DbContextOptionsBuilder builder, string connectionString);

    /// <summary>
    /// Apply engine-specific value conversions and column types.
    /// </summary>
    void ApplyConventions(ModelBuilder model);
}
