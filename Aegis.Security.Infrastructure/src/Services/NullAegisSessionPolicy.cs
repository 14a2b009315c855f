/*
 * Supplies an IAegisSessionPolicy that does nothing when a session is issued.
 */
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Entities;

namespace Aegis.Security.Infrastructure.Services;

/// <summary>No-op default session policy.</summary>
public sealed class NullAegisSessionPolicy : IAegisSessionPolicy
{
    /// <summary>
    /// Returns an already completed task without reading user or deviceId.
    /// </summary>
    public Task OnSessionIssuedAsync(AegisUser user, string deviceId, CancellationToken ct = default)
        => Task.CompletedTask;
}
