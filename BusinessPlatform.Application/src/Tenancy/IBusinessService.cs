namespace BusinessPlatform.Application.Tenancy;

using BusinessPlatform.Application.Common;

/// <summary>
/// The business (tenant) registry and the ownership/membership the rest of the app hangs off.
/// </summary>
public interface IBusinessService
{
    /// <summary>The businesses this workspace account may open — owned plus member-of.</summary>
    Task<IReadOnlyList<BusinessSummaryDto>> MyBusinessesAsync(Guid aegisUserId, CancellationToken ct);

    /// <summary>Whether the account currently has ACTIVE membership of the business.</summary>
    Task<bool> IsMemberAsync(Guid aegisUserId, Guid businessId, CancellationToken ct);

    /// <summary>The business and the account's role on it when it belongs to this tenant — owner for
    /// its creator, or whatever the membership says otherwise — null when it is not a member.</summary>
    Task<OwnedBusiness> OwnedBusinessAsync(Guid aegisUserId, Guid businessId, CancellationToken ct);

    /// <summary>Forgets the cached answer for this account, so a membership change takes effect on the
    /// very next call rather than after the cache's own expiry — call after every write that adds,
    /// removes or deactivates a membership.</summary>
    Task InvalidateMembershipAsync(Guid aegisUserId, CancellationToken ct = default);

    /// <summary>
    /// Creates the business, the owner's membership, and the tenant database — one
    /// transaction each, membership committed together with the business row.
    /// </summary>
    Task<Result<BusinessSummaryDto>> CreateAsync(Guid ownerAegisUserId, CreateBusiness input, CancellationToken ct);

    /// <summary>
    /// Membership is checked, so a non-member gets a failed Result, not the profile.
    /// </summary>
    Task<Result<BusinessProfileDto>> GetProfileAsync(Guid aegisUserId, Guid businessId, CancellationToken ct);
    /// <summary>Push a new name/address to the tenant business record. Owner of the business only.</summary>
    Task<Result<BusinessProfileDto>> UpdateProfileAsync(Guid aegisUserId, Guid businessId, UpdateBusinessProfile input, CancellationToken ct);
    /// <summary>Erase every tenant row this business owns (across all tenant tables), the cached
    /// entitlement, and the registry entry itself — and, on a distribution business, every year
    /// database it packed, through the registered <see cref="IBusinessPurgeHook"/>. Irreversible —
    /// the caller must have typed the business's name to get here. Idempotent: a purge that can't
    /// find the year store reports it in its log and finishes everything else. Date triggers on a
    /// <c>deleted_at</c> column back the same shape as the standalone/licence purge. Owner-only.</summary>
    Task<Result> PurgeAsync(Guid aegisUserId, Guid businessId, string confirmName, CancellationToken ct);

    /// <summary>The same purge, run by a platform operator instead of the owner, with a reason.</summary>
    Task<Result> PurgeAsOperatorAsync(Guid businessId, string confirmName, string reason, CancellationToken ct);

    /// <summary>Purges every business the account owns; returns how many were purged.</summary>
    Task<int> PurgeOwnedBusinessesAsync(Guid ownerUserId, string reason, CancellationToken ct);
}
