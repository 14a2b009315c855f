namespace BusinessPlatform.Application.Subscriptions;

/// <summary>The caller's current plan and what it allows — computed live, not cached.</summary>
public interface IEntitlementService
{
    /// <summary>
    /// Computed live on each call, per the interface contract.
    /// </summary>
    Task<EntitlementDto> GetForUserAsync(Guid userId, CancellationToken ct);

    /// <summary>The Aegis account that owns the caller's subscription; themselves when they have none.</summary>
    Task<Guid> ResolveAccountOwnerAsync(Guid userId, CancellationToken ct);

    /// <summary>Whether the owner may add another business right now.</summary>
    Task<bool> CanAddBusinessAsync(Guid ownerUserId, CancellationToken ct);

    /// <summary>Whether the caller may use a feature, going through the caller's account owner.</summary>
    Task<bool> HasFeatureAsync(Guid userId, string featureKey, CancellationToken ct);

    /// <summary>Forces the caller's entitlement to be recomputed on the next read — for after a change
    /// the portal cannot signal on its own, such as a plan being edited by a platform admin.</summary>
    Task InvalidateAsync(Guid userId, CancellationToken ct = default);

    /// <summary>Forces the entitlement to be recomputed for every user on the named account — for when a
    /// plan is edited, since no plan id leads to a user.</summary>
    Task InvalidatePlanAsync(Guid planId, CancellationToken ct = default);
}
