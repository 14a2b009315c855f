using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Abstractions;

/// <summary>
/// The desktop edition's bridge — not a bridge at all: there is no cloud, so the local member is the
/// whole truth and no mapping or cloud account ever exists. <see cref="IsActiveAsync"/> saying
/// <c>false</c> is what keeps the desktop on a single Owner who can't be touched — nothing in the
/// application layer needs to know an edition.
/// </summary>
public sealed class LocalOnlyTeamBridge : ICloudTeamBridge
{
    /// <summary>
    /// Always false, so every mutation gated behind it stays unreached and the local Owner stays
    /// the single, untouchable member.
    /// </summary>
    public Task<bool> IsActiveAsync(Guid businessId, CancellationToken ct) => Task.FromResult(false);

    /// <summary>
    /// No cloud account ever exists here, so no local user can be found in one.
    /// </summary>
    public Task<bool> IsInCloudAsync(Guid businessId, Guid localUserId, CancellationToken ct) => Task.FromResult(false);

    // unreachable while IsActiveAsync answers false — every mutation is gated behind it — but an
    // interface can't say that for a caller, so a call that somehow got here fails loudly
    public Task<Result<Guid>> AddAsync(Guid businessId, object addMemberBody, CancellationToken ct) =>
        throw new NotSupportedException("This edition has no cloud team to write to.");

    /// <summary>
    /// Like AddAsync, reached only if a caller skipped the IsActiveAsync gate, so it throws rather
    /// than report a failed Result.
    /// </summary>
    public Task<Result> UpdateAsync(Guid businessId, Guid localUserId, object updateBody, CancellationToken ct) =>
        throw new NotSupportedException("This edition has no cloud team to write to.");

    public Task<Result> RemoveAsync(Guid businessId, Guid localUserId, CancellationToken ct) =>
        throw new NotSupportedException("This edition has no cloud team to write to.");

    /// <summary>
    /// No add ever succeeds in this edition, so there is never a cloud user to undo.
    /// </summary>
    public Task<Result> UndoAddAsync(Guid businessId, Guid cloudUserId, CancellationToken ct) =>
        throw new NotSupportedException("This edition has no cloud team to write to.");

    /// <summary>
    /// No cloud user id exists to map a local member to.
    /// </summary>
    public Task MapAsync(Guid businessId, Guid localUserId, Guid localMemberId, Guid cloudUserId, CancellationToken ct) =>
        throw new NotSupportedException("This edition has no cloud team to write to.");
}
