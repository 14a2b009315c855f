namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Injectable wall clock. Services depend on this rather than calling
/// <see cref="DateTimeOffset.UtcNow"/> directly so that time-sensitive tests can swap in a fixed clock.
/// </summary>
public interface IAegisClock
{
    /// <summary>
    /// Services should read time here so a fixed clock in tests governs expiry and lockout checks.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}

/// <summary>Default <see cref="IAegisClock"/> implementation — simply delegates to the system clock.</summary>
public sealed class SystemAegisClock : IAegisClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
