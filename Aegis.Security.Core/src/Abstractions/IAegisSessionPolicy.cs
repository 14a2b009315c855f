using Aegis.Security.Core.Entities;

namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Consumer extension point invoked when a session is issued for a user and device.
/// </summary>
public interface IAegisSessionPolicy
{
    /// <summary>
    /// Runs after a session is issued, so consumers can apply their own rules, such as a per-device
    /// limit.
    /// </summary>
    Task OnSessionIssuedAsync(AegisUser user, string deviceId, CancellationToken ct = default);
}
