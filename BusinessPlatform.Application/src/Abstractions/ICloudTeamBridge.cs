using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Abstractions;

/// <summary>The DESKTOP's door into the CLOUD team API. Team management is
/// CLOUD-AUTHORITY: members and their roles live ONCE, in the cloud tenant.
/// A shop user's team handlers detect <see cref="IsActiveAsync"/> and <b>delegate</b>
/// here instead of writing the local membership.
///
/// <para>Every method returns the same <see cref="Result"/> shape the local
/// handlers return — never a second error shape.</para></summary>
public interface ICloudTeamBridge
{
    /// <summary>TRUE when team reads AND writes for THIS business must go to the
    /// cloud tenant. FALSE when member CRUD stays local.</summary>
    Task<bool> IsActiveAsync(Guid businessId, CancellationToken ct);

    /// <summary>Live membership query: is this LOCAL Identity user already a member
    /// of the cloud business? FALSE when offline or not cloud-bound: the caller then
    /// attempts the cloud add, which is authoritative.</summary>
    Task<bool> IsInCloudAsync(Guid businessId, Guid localUserId, CancellationToken ct);

    /// <summary>POST /businesses/{biz}/members. On success returns the CLOUD
    /// userId.</summary>
    Task<Result<Guid>> AddAsync(Guid businessId, object addMemberBody, CancellationToken ct);

    /// <summary>PATCH /businesses/{biz}/members/{cloudUserId} for the cloud user
    /// mapped to the local user.</summary>
    Task<Result> UpdateAsync(Guid businessId, Guid localUserId, object updateBody,
        CancellationToken ct);

    /// <summary>DELETE /businesses/{biz}/members/{cloudUserId} — immediate revocation
    /// of any login on any machine.</summary>
    Task<Result> RemoveAsync(Guid businessId, Guid localUserId, CancellationToken ct);

    /// <summary>Best-effort compensation: remove a member from the cloud team by
    /// their CLOUD userId after a later step of the add failed. Failures are
    /// swallowed by the caller.</summary>
    Task<Result> UndoAddAsync(Guid businessId, Guid cloudUserId, CancellationToken ct);

    /// <summary>Persist the (local Identity userId, local member) ↔ cloud userId
    /// mapping after a successful add, so edits/removals resolve.</summary>
    Task MapAsync(Guid businessId, Guid localUserId, Guid localMemberId, Guid cloudUserId, CancellationToken ct);
}
