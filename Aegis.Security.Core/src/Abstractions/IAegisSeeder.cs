/*
 * Seeding contract with a single method, run asynchronously with optional cancellation.
 */
namespace Aegis.Security.Core.Abstractions;

public interface IAegisSeeder
{
    Task SeedAsync(CancellationToken ct = default);
}
