using System.Linq;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using BusinessPlatform.Application.Subscriptions;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Hook that keeps an account inside the number of devices its plan allows
/// (<c>max_devices</c>), so a login cannot be shared across any number of devices.
///
/// Counted per device id, falling back to the refresh-token family for rows that do not
/// name their device, so a device that keeps rotating its session stays one device.
///
/// The policy is named for the event it reacts to — a session is being issued — not for
/// the count it happens to enforce. Every session shape calls
/// <see cref="OnSessionIssuedAsync"/> for itself.
///
/// ORDER IS LOAD-BEARING: the hook must run <em>after</em> the new session's refresh token
/// is saved. The counting pool includes the caller's own just-issued token, so it is
/// counted as the newest device and is never the one evicted.
/// </summary>
public sealed class DeviceLimitSessionPolicy : IAegisSessionPolicy
{
    private readonly IEntitlementService _entitlements;
    private readonly IAegisRepo _repo;
    private readonly IAegisSessionRevocationStore _revocations;
    private readonly ILogger<DeviceLimitSessionPolicy> _log;

    public const string LanHubDevicePrefix = "lanhub:";

    public DeviceLimitSessionPolicy(
        IEntitlementService entitlements,
        IAegisRepo repo,
        IAegisSessionRevocationStore revocations,
        ILogger<DeviceLimitSessionPolicy> log)
    {
        _entitlements = entitlements;
        _repo = repo;
        _revocations = revocations;
        _log = log;
    }

    public async Task OnSessionIssuedAsync(AegisUser user, string? deviceId, CancellationToken ct = default)
    {
        // Impersonation sessions (the "imp:" prefix on DeviceId) are excluded outright:
        // counting them would let someone watching an owner's account evict one of the
        // owner's real devices, and vice versa.
        if (deviceId is not null && deviceId.StartsWith("imp:", StringComparison.Ordinal))
            return;
        // The LAN hub's sessions do not count against the account's devices either.
        if (deviceId is not null && deviceId.StartsWith(LanHubDevicePrefix, StringComparison.Ordinal))
            return;
        // Everything past the prefix checks sits in the try so any failure falls through to the
        // fail-open catch below.
        try
        {
            var entitlement = await _entitlements.GetForUserAsync(user.Id, ct);
            // A MaxDevices of zero or less means no cap, so the loop below never runs with Skip(0)
            // and evicts every device.
            if (!entitlement.HasSubscription || entitlement.MaxDevices <= 0)
                return; // fail open: no subscription row (or unlimited) → no cap

            // Inactive tokens are filtered out below, so revoked or expired rows never count as a
            // device.
            var refreshTokens = await _repo.ListRefreshTokensForUserAsync(user.Id, ct);
            // Group by device identity; a row without one stands for its own family.
            // Newest activity first so "signed in here just now" beats a stale row.
            var devices = refreshTokens
                .Where(t => t.IsActive
                    && (t.DeviceId is null
                        || (!t.DeviceId.StartsWith("imp:", StringComparison.Ordinal)
                            && !t.DeviceId.StartsWith(LanHubDevicePrefix, StringComparison.Ordinal))))
                .GroupBy(t => t.DeviceId ?? ("anon:" + (t.FamilyId ?? t.Id)))
                .Select(g => new
                {
                    DeviceId = g.First().DeviceId,
                    NewestAt = g.Max(t => t.CreatedAt),
                    Families = g.Select(t => t.FamilyId ?? t.Id).Distinct().ToList(),
                    JwtIds = g.Select(t => t.JwtId).ToList()
                })
                .OrderByDescending(d => d.NewestAt)
                .ToList();
            // Equal to the allowance is allowed; with a cap of 3 and 3 devices nothing is revoked,
            // and a fourth evicts only the oldest.
            if (devices.Count <= entitlement.MaxDevices) return;

            // Evict everything beyond the plan's allowance, least-recently-active first
            // (the newest device — the one signing in right now — is therefore safe).
            // By deviceId when we have it; anonymous rows fall back to a family sweep.
            foreach (var stale in devices.Skip(entitlement.MaxDevices))
            {
                // An empty DeviceId is treated like a missing one and swept by family instead, so
                // no revoke-by-device call is made with an empty id.
                if (stale.DeviceId is { Length: > 0 } staleDeviceId)
                {
                    await _repo.RevokeAllForDeviceAsync(
                        user.Id, staleDeviceId,
                        $"Device limit ({entitlement.MaxDevices}) reached — signed out by a newer device", ct);
                }
                else
                {
                    // Anonymous groups are keyed by one family id, so this list holds a single
                    // family in practice.
                    foreach (var family in stale.Families)
                        await _repo.RevokeTokenFamilyAsync(
                            family, $"Device limit ({entitlement.MaxDevices}) reached — signed out by a newer device", ct);
                }
                // Refresh tokens alone are not enough: access tokens already issued stay valid
                // until their JwtIds are revoked here as well.
                await _revocations.RevokeAsync(stale.JwtIds, ct);
            }
            // Repo revocations are saved once after the loop; if this save throws, the JwtId
            // revocations above have already gone through.
            await _repo.SaveAsync(ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Fail open: a hiccup in capping the device count must not lock a user
            // out of signing in. Runs post-issuance, so a failure here never costs
            // anyone a correctly-minted session either.
            _log.LogWarning(ex, "Device-limit enforcement failed for user {UserId}; sign-in allowed.", user.Id);
        }
    }
}
