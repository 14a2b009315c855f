/*
 * Supplies the current UTC time through an interface, not DateTimeOffset.UtcNow directly.
 */
namespace Aegis.Security.Core.Abstractions;

public interface IAegisClock
{
    DateTimeOffset UtcNow { get; }
}
