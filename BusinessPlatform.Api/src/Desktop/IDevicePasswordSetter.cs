using BusinessPlatform.Infrastructure.Persistence;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Desktop;

/// <summary>
/// Chooses the user a replayed change is attributed to.
///
/// The body's claimed user is never enough: it is inside the encrypted, replayable envelope, so a
/// shop could learn it once and pin every later action of that user on the desktop.  Only an id this
/// check confirms to be an active member of the license's own shops is accepted; anything else falls
/// back to the service account, exactly as a change with no actor does.
/// </summary>
public static class ReplayActor
{
    /// <summary>
    /// Ignores only the "Tenant" query filter, because tenant resolution has not run on this path.
    /// Membership is checked against the command's business, and only active members count.
    /// </summary>
    public static Task<bool> IsActiveMemberAsync(AppDbContext db, Guid businessId, Guid userId, CancellationToken ct) =>
        db.BusinessMembers.AsNoTracking().IgnoreQueryFilters(["Tenant"])
            .AnyAsync(m => m.BusinessId == businessId && m.AegisUserId == userId && m.IsActive, ct);
}

/// <summary>Wraps Aegis's own admin reset so the desktop's "Edit device password" button goes
/// through the exact same use case (single-use issue for the device) the web admin UI uses.</summary>
public sealed class DevicePasswordSetter : BusinessPlatform.Desktop.IDevicePasswordSetter
{
    private readonly ISender mediator;
    public DevicePasswordSetter(ISender mediator) => this.mediator = mediator;

    /// <summary>
    /// Delegates to the mediator's admin reset command. Any exception from that handler reaches the
    /// caller unchanged.
    /// </summary>
    public Task SetAsync(Guid userId, string newPassword, CancellationToken ct) =>
        mediator.Send(new Aegis.Security.Application.Users.AdminResetPasswordCommand(userId, newPassword), ct);
}
