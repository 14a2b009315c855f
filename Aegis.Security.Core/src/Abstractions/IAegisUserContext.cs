using Aegis.Security.Core.Models;

namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// The current request's signed-in user id, decoupled from the concrete accessor so an audit
/// consumer needs no reference to the auth layer. <c>null</c> outside a request (background runs,
/// system writes) or when unauthenticated.
/// </summary>
public interface IAegisUserContext
{
    Guid? UserId { get; }

    /// <summary>
    /// The full signed-in identity captured as plain values, so an audit/metering consumer reads
    /// IP / userId / email without holding <c>HttpContext</c> or an auth-layer accessor — and it works
    /// from a fire-and-forget task that has already lost <c>HttpContext</c>.
    /// </summary>
    AegisUserContext Current { get; }
}

/// <summary>
/// Null <see cref="IAegisUserContext"/> for tests: resolves no signed-in user, so an audit/metering
/// consumer takes its anonymous branch.
/// </summary>
public sealed class NullAegisUserContext : IAegisUserContext
{
    public Guid? UserId => null;
    /// <summary>
    /// All seven parts are null, matching an unauthenticated caller.
    /// </summary>
    public AegisUserContext Current { get; } = new(null, null, null, null, null, null, null);
}
