using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The desktop licensing engine. Keys come from sales channels and customer
/// messages, so treat them as adversarial input: parse strictly and look up by a
/// hash.
/// A device is identified by a stable <c>DeviceId</c> (so an OS or hardware
/// update does not lock the customer out) plus a hardware fingerprint as a
/// secondary check, which catches someone copying the installation folder to
/// another PC.
/// </summary>
public sealed partial class DesktopLicenseService : IDesktopLicenseService
{
    /// <summary>How long the automatic trial lasts; the grace period after a
    /// subscription lapses (the app keeps working).</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);
    /// <summary>
    /// Only added to a paid period's end, never to a trial's; see SubscriptionTerms.
    /// </summary>
    private static readonly TimeSpan SubscriptionGrace = TimeSpan.FromDays(7);

    /// <summary>Every key a license token is allowed to carry. Anything else
    /// in <c>PlanFeature</c> is an internal flag the app must not see.</summary>
    private static readonly HashSet<string> KnownFeatures = new(
        PlatformFeatures.AllKeys, StringComparer.Ordinal);

    private readonly AppDbContext _db;
    private readonly DesktopLicenseSigner _signer;
    private readonly DesktopLicensingOptions _options;
    private readonly IConversionTracker? _conversions;
    private readonly IAccountProfileService? _profiles;
    private readonly IEntitlementService? _entitlements;

    /// <summary>Computers a new subscription record is seeded with; the plan's
    /// own counts replace them on the first subscription check.</summary>
    private const int SubscriptionDevices = 2;

    /// <summary>Drops the cached entitlements of each distinct owner. Call after
    /// anything that changes a license's owner or terms.</summary>
    private async Task InvalidateOwnersAsync(CancellationToken ct, params Guid?[] owners)
    {
        if (_entitlements is null) return;
        foreach (var owner in owners.Where(o => o.HasValue).Distinct())
            await _entitlements.InvalidateAsync(owner!.Value, ct);
    }

    public DesktopLicenseService(AppDbContext db, DesktopLicenseSigner signer, IOptions<DesktopLicensingOptions> options,
        IConversionTracker? conversions = null, IAccountProfileService? profiles = null,
        IEntitlementService? entitlements = null)
    {
        _entitlements = entitlements;
        _profiles = profiles;
        _conversions = conversions;
        _db = db;
        _signer = signer;
        _options = options.Value;
    }

    public async Task<DesktopLicenseOutcome> ActivateAsync(DesktopActivateRequest input, CancellationToken ct)
    {
        if (_signer.Key is null) return NotConfigured();
        if (string.IsNullOrWhiteSpace(input.LicenseKey) ||
            string.IsNullOrWhiteSpace(input.DeviceId) ||
            string.IsNullOrWhiteSpace(input.FingerprintHash))
            return DesktopLicenseOutcome.Fail("invalid_key", "Enter the license key from your purchase.");

        var hash = DesktopLicenseToken.HashKey(input.LicenseKey);
        var license = await _db.DesktopLicenses
            .Include(l => l.Activations)
            .FirstOrDefaultAsync(l => l.KeyHash == hash && l.Kind == DesktopLicenseKind.Key, ct);
        // One message for not-found and wrong-kind; the distinctions below are
        // about the customer's own key.
        if (license is null)
            return DesktopLicenseOutcome.Fail("invalid_key", "This license key was not found.");

        return await ActivateOnAsync(license, input, ct);
    }

    public async Task<DesktopLicenseOutcome> ActivateForAccountAsync(
        Guid userId, DesktopActivateRequest input, CancellationToken ct)
    {
        if (_signer.Key is null) return NotConfigured();
        if (string.IsNullOrWhiteSpace(input.DeviceId) || string.IsNullOrWhiteSpace(input.FingerprintHash))
            return DesktopLicenseOutcome.Fail("invalid_key", "This computer could not be identified.");

        var now = DateTimeOffset.UtcNow;
        // Decides which seat count a license needs: phone seats for android, computer seats for
        // anything else.
        var android = DesktopPlatform.Normalize(input.Platform) == "android";
        // A customer who bought several licenses (a bulk pack, or both desktop
        // and phone) has them all under the account - use whichever still has
        // room for this device, so nobody has to carry one key per computer.
        var usable = await _db.DesktopLicenses
            .Include(l => l.Activations)
            .Where(l => l.OwnerUserId == userId && l.Kind == DesktopLicenseKind.Key)
            .OrderByDescending(l => l.CreatedAtUtc)
            .ToListAsync(ct);
        // The newest usable license that has seats for this kind of device.
        var license = usable.FirstOrDefault(k => Unusable(k, now) is null && (android ? k.MaxMobileDevices : k.MaxDevices) > 0);
        if (license is not null)
            return await ActivateOnAsync(license, input, ct);

        // A subscription buyer has no key at all: their plan covers the
        // desktop. One internal record per such customer keeps their computers
        // listed like a key's. A first visit seeds it.
        var sub = await _db.DesktopLicenses
            .Include(l => l.Activations)
            .FirstOrDefaultAsync(l => l.OwnerUserId == userId && l.Kind == DesktopLicenseKind.Subscription, ct);
        if (sub is null)
        {
            // Query filters are ignored so an account's business is found however those filters
            // scope it; deleted businesses are still excluded by hand.
            var name = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
                .Where(b => b.OwnerUserId == userId && !b.IsDeleted)
                .OrderBy(b => b.CreatedAtUtc)
                .Select(b => b.Name)
                .FirstOrDefaultAsync(ct);
            sub = new DesktopLicense
            {
                Kind = DesktopLicenseKind.Subscription,
                OwnerUserId = userId,
                KeyHash = DesktopLicenseToken.HashKey(NewKey()),
                KeyHint = "SUBS",
                CustomerName = name ?? "Cytanex subscriber",
                MaxDevices = SubscriptionDevices,
                MaxMobileDevices = 0,
                Entitlements = NormalizeEntitlements(
                    new[] { "cloudSync", "cloudBackup" }),
            };
            _db.DesktopLicenses.Add(sub);
        }

        // Runs for a new record too, so its seats and dates come from the plan before the first
        // activation; on failure nothing is saved.
        var outcome = await FollowSubscriptionAsync(sub, ct);
        if (outcome is not null) return outcome;   // the subscription is not active
        return await ActivateOnAsync(sub, input, ct);
    }

    public async Task<DesktopLicenseOutcome> ActivateLicenseAsync(
        Guid licenseId, DesktopActivateRequest input, CancellationToken ct)
    {
        if (_signer.Key is null) return NotConfigured();
        var license = await _db.DesktopLicenses.Include(l => l.Activations)
            .FirstOrDefaultAsync(l => l.Id == licenseId, ct);
        if (license is null) return DesktopLicenseOutcome.Fail("invalid_key", "This license was not found.");
        return await ActivateOnAsync(license, input, ct);
    }

    public async Task<DesktopLicenseOutcome> StartTrialAsync(DesktopActivateRequest input, CancellationToken ct)
    {
        if (_signer.Key is null) return NotConfigured();
        if (string.IsNullOrWhiteSpace(input.DeviceId) || string.IsNullOrWhiteSpace(input.FingerprintHash))
            return DesktopLicenseOutcome.Fail("invalid_key", "This computer could not be identified.");

        var fingerprint = input.FingerprintHash.Trim();

        // One trial per computer, ever: a trial ends after 7 days or when the
        // computer activates a paid license, and neither lets the machine start
        // another. So look for ANY past trial on this machine, running or expired.
        var prior = (await _db.DesktopActivations
            .Include(a => a.License).ThenInclude(l => l.Activations)
            .Where(a => a.FingerprintHash == fingerprint && a.License.Kind == DesktopLicenseKind.Trial)
            .OrderByDescending(a => a.ActivatedAtUtc)
            .FirstOrDefaultAsync(ct))?.License;
        if (prior is not null)
        {
            // Resume the same trial only while it is still running...
            if (prior.ExpiresAtUtc is { } priorEnd && DateTimeOffset.UtcNow <= priorEnd)
                return await ActivateOnAsync(prior, input, ct);
            // ...and say clearly that the free period is spent once it has ended.
            return DesktopLicenseOutcome.Fail("trial_used",
                "The free trial on this computer has ended. Buy a license to keep using Cytanex.");
        }

        var isPhone = DesktopPlatform.Normalize(input.Platform) == "android";
        var license = new DesktopLicense
        {
            Kind = DesktopLicenseKind.Trial,
            KeyHash = DesktopLicenseToken.HashKey(NewKey()),
            KeyHint = "TRIAL",
            CustomerName = "Trial · " + Trim(input.DeviceName, 80),
            PlanCode = "pro",
            MaxDevices = isPhone ? 0 : 1,
            MaxMobileDevices = isPhone ? 1 : 0,
            // A trial gets local use only. Online services (sync, backup, the
            // cloud database) cost real money to run.
            Entitlements = NormalizeEntitlements(Array.Empty<string>()),
            ExpiresAtUtc = DateTimeOffset.UtcNow.Add(TrialLength),
        };
        _db.DesktopLicenses.Add(license);
        var outcome = await ActivateOnAsync(license, input, ct);
        // The event is only tracked when the activation succeeded.
        if (outcome.Ok && _conversions is not null)
        {
            // The one trial-start signal, once per new trial license.
            await _conversions.TrackAsync(new ConversionEvent(
                "StartTrial",
                $"trial.{(isPhone ? "mobile" : "desktop")}.{license.Id:N}",
                DateTimeOffset.UtcNow,
                new ConversionSubject(),
                Properties: new Dictionary<string, string>
                {
                    ["content_name"] = isPhone ? "Phone trial" : "Desktop trial",
                    ["content_type"] = isPhone ? "mobile_license" : "desktop_license",
                }), ct);
        }
        return outcome;
    }

    /// <summary>When a subscription's desktop license ends (a paid period gets
    /// the grace period on top, a trial does not) and when its cloud services
    /// end.</summary>
    public static (DateTimeOffset? SubscriptionEnd, DateTimeOffset? DesktopEnd) SubscriptionTerms(
        Subscription sub, DateTimeOffset now)
    {
        var trialing = sub.IsTrialingAt(now);
        var end = trialing ? sub.TrialEndUtc : sub.CurrentPeriodEndUtc;
        // A trial's end is returned unchanged; a paid period gets the grace on top. Example:
        // period end 10 March gives desktop end 17 March and cloud end 10 March; a null period end
        // leaves both null, so the license never expires by date.
        return (trialing ? end : end?.Add(SubscriptionGrace), end);
    }

    /// <summary>Brings a subscription license in line with the account's plan
    /// and overrides, or returns why it cannot be used when the subscription
    /// is not active.</summary>
    private async Task<DesktopLicenseOutcome?> FollowSubscriptionAsync(
        DesktopLicense license, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var sub = await _db.Subscriptions.AsNoTracking().Include(s => s.Plan).FirstOrDefaultAsync(
            s => s.OwnerUserId == license.OwnerUserId, ct);
        if (sub?.Plan is null || !sub.HasAccessAt(now))
            return DesktopLicenseOutcome.Fail("no_subscription",
                "Your Cytanex subscription is not active. Renew it to keep using Cytanex on this computer.");

        var (licenseEnd, cloudEnd) = SubscriptionTerms(sub, now);
        license.ExpiresAtUtc = licenseEnd;
        license.CloudServicesUntilUtc = cloudEnd;   // the grace period keeps local use going, not the cloud
        license.PlanCode = sub.Plan.Code;
        // Seats are the larger of the plan's count (floored at 0) and the account's custom
        // override, so an override can raise the plan's seats but never lower them. Example: plan
        // 2, custom 5 gives 5; plan 3, custom 1 gives 3; plan -1, no custom gives 0.
        license.MaxDevices = Math.Max(Math.Max(0, sub.Plan.SubscriptionDesktopDevices), sub.CustomDesktopDevices ?? 0);
        license.MaxMobileDevices = Math.Max(Math.Max(0, sub.Plan.SubscriptionMobileDevices), sub.CustomMobileDevices ?? 0);
        return null;
    }

    /// <summary>Validates one license against a device and binds the device if it
    /// has room. Shared by purchase keys, subscriptions and trials.</summary>
    private async Task<DesktopLicenseOutcome> ActivateOnAsync(
        DesktopLicense license, DesktopActivateRequest input, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var unusable = Unusable(license, now);
        if (unusable is not null) return unusable;

        var platform = DesktopPlatform.Normalize(input.Platform);
        var limit = platform == "android" ? license.MaxMobileDevices : license.MaxDevices;
        var used = license.Activations.Where(a => a.IsActive && a.Platform == platform).ToList();
        var deviceId = input.DeviceId.Trim();
        // Only active seats on the same platform are compared, so a device released earlier is
        // bound again as a new activation.
        var existing = used.FirstOrDefault(a => a.DeviceId == deviceId);
        if (existing is not null)
        {
            // Re-activation or update. If the hardware changed too, this is not
            // the same machine - it looks like a copied installation.
            if (existing.FingerprintHash != input.FingerprintHash)
                return DesktopLicenseOutcome.Fail("device_conflict",
                    "This installation was copied from another computer. Activate it as a new computer.");
            Touch(existing, input, now);
            await _db.SaveChangesAsync(ct);
            return await IssueAsync(license, existing, now, ct);
        }

        // Same hardware, fresh install: update the recorded identity instead of
        // consuming another device slot.
        var fingerprint = input.FingerprintHash.Trim();
        // A new DeviceId with a known fingerprint rebinds the existing seat, so it is checked
        // before the seat limit and a reinstall takes no extra seat.
        var sameMachine = used.FirstOrDefault(a => a.FingerprintHash == fingerprint);
        if (sameMachine is not null)
        {
            sameMachine.DeviceId = deviceId;
            Touch(sameMachine, input, now);
            await _db.SaveChangesAsync(ct);
            return await IssueAsync(license, sameMachine, now, ct);
        }

        // Checked after the existing-device paths, so only a new device on a product with no seats
        // is refused as the wrong platform.
        if (limit <= 0)
            return DesktopLicenseOutcome.Fail("wrong_platform",
                platform == "android"
                    ? "This key is for Cytanex Desktop on a computer. Buy the phone app, or the Desktop + phone combo, to use it here."
                    : "This key is for the Cytanex phone app. Buy Cytanex Desktop, or the Desktop + phone combo, to use it on a computer.");

        // Over the limit, a device can only come in by naming one of the active seats to replace.
        if (used.Count >= limit)
        {
            // Replacing an old device is self-serve but rate-limited, so a leaked
            // key cannot be cycled around the world.
            var target = input.ReplaceActivationId is { } rid
                ? used.FirstOrDefault(a => a.Id == rid)
                : null;
            if (target is null)
                return DesktopLicenseOutcome.Fail("device_limit",
                    platform == "android"
                        ? $"This license is already active on {used.Count} phone(s). Choose one to replace, or deactivate it there first."
                        : $"This license is already active on {used.Count} computer(s). Choose one to replace, or deactivate it there first.",
                    used.Select(ToDevice).ToList());

            var windowStart = now.AddDays(-_options.ReplacementWindowDays);
            // The counter only holds while the last replacement is inside the window; once it
            // falls outside, the count restarts from zero. Example: with a 30-day window and 3 per
            // window, a third swap on day 10 is allowed, a fourth on day 20 is refused, and a swap
            // on day 45 counts as the first again.
            var recent = license.LastReplacementAtUtc is { } at && at > windowStart
                ? license.DeviceReplacements : 0;
            if (recent >= _options.ReplacementsPerWindow)
                return DesktopLicenseOutcome.Fail("replace_limit",
                    "This license has replaced computers too often recently. Please contact Cytanex support.");

            // The old device is only marked inactive here; the same save below also adds the new
            // activation, so the seat moves in one save.
            target.DeactivatedAtUtc = now;
            target.DeactivationReason = "Replaced by " + Trim(input.DeviceName, 80);
            license.DeviceReplacements = recent + 1;
            license.LastReplacementAtUtc = now;
        }

        var activation = new DesktopActivation
        {
            LicenseId = license.Id,
            SeriesCode = $"{DesktopPlatform.SeriesPrefix(platform)}{license.Activations.Count + 1}",
            Platform = platform,
            DeviceId = deviceId,
            FingerprintHash = input.FingerprintHash.Trim(),
            DeviceName = Trim(input.DeviceName, 120) is { Length: > 0 } name
                ? name : (platform == "android" ? "Phone" : "Computer"),
            ActivatedAtUtc = now,
        };
        Touch(activation, input, now);
        _db.DesktopActivations.Add(activation);
        await _db.SaveChangesAsync(ct);
        return await IssueAsync(license, activation, now, ct);
    }

    public async Task<DesktopLicenseOutcome> RefreshAsync(DesktopRefreshRequest input, CancellationToken ct)
    {
        if (_signer.Key is null) return NotConfigured();
        // Verify returning null covers every failed check, so all of them get the same answer.
        var claims = DesktopLicenseToken.Verify(input.Token, _signer.Key);
        // A token that no longer parses, matches the device, or is signed with
        // an old key all mean the same thing: ask for activation again.
        if (claims is null)
            return DesktopLicenseOutcome.Fail("not_activated", "This computer's license could not be read. Activate again.");

        var activation = await _db.DesktopActivations
            .Include(a => a.License)
            .FirstOrDefaultAsync(a => a.Id == claims.ActivationId, ct);
        // An activation whose license is gone, or that has been deactivated, cannot be refreshed;
        // the device must activate again.
        if (activation?.License is null || !activation.IsActive)
            return DesktopLicenseOutcome.Fail("not_activated",
                "This computer was deactivated from the license. Activate it again to keep using Cytanex.");

        // A subscription has no key and no expiry of its own: it rides the
        // account's plan, so a cancel, a lapse or a paid upgrade must show up on
        // the next refresh.
        DesktopLicenseOutcome? lapsed = null;
        // The assignment inside the condition runs only for a subscription; the license's
        // refreshed plan, seats and dates are saved before the lapse is returned, so the stored
        // record reflects the lapse too.
        if (activation.License.Kind == DesktopLicenseKind.Subscription &&
            (lapsed = await FollowSubscriptionAsync(activation.License, ct)) is not null)
        {
            // Saves what FollowSubscriptionAsync wrote before it failed; on failure it returns
            // before writing anything, so this save has little to persist.
            await _db.SaveChangesAsync(ct);
            return lapsed;
        }

        var now = DateTimeOffset.UtcNow;
        var unusable = Unusable(activation.License, now);
        if (unusable is not null) return unusable;

        activation.LastSeenAtUtc = now;
        if (!string.IsNullOrWhiteSpace(input.AppVersion)) activation.AppVersion = Trim(input.AppVersion, 32);
        await _db.SaveChangesAsync(ct);
        return await IssueAsync(activation.License, activation, now, ct);
    }

    public async Task<Result> DeactivateAsync(DesktopDeactivateRequest input, CancellationToken ct)
    {
        if (_signer.Key is null) return Result.Failure(Error.Conflict("Desktop licensing is not configured."));
        // Deactivation is authorised by the token itself: only the install your
        // key was issued to can release its own seat, which is what makes moving
        // a license from one computer to another work without the key.
        var claims = DesktopLicenseToken.Verify(input.Token, _signer.Key);
        if (claims is null) return Result.Failure(Error.Validation("This license token is not valid."));

        // The license is not loaded here, so a revoked or expired license can still release its
        // own seat.
        var activation = await _db.DesktopActivations.FirstOrDefaultAsync(a => a.Id == claims.ActivationId, ct);
        // Deactivating an unknown or already released activation still succeeds, so the call can
        // be repeated safely.
        if (activation is not null && activation.DeactivatedAtUtc is null)
        {
            activation.DeactivatedAtUtc = DateTimeOffset.UtcNow;
            activation.DeactivationReason = "Deactivated on the computer";
            await _db.SaveChangesAsync(ct);
        }
        return Result.Success();
    }

    /// <summary>
    /// Re-checks a token against the license it came from, now - the app's
    /// own reading could be days stale, and this is what closes that window:
    /// a suspended, expired or revoked license, a cancelled subscription, or
    /// an activation removed from the License Manager all fail here. Values
    /// come from the license itself, not the token, so a stolen token cannot
    /// be raised above what the license says.
    /// </summary>
    public async Task<DesktopLicenseClaims?> ValidateLiveAsync(string token, CancellationToken ct)
    {
        if (_signer.Key is null) return null;
        var claims = DesktopLicenseToken.Verify(token, _signer.Key);
        if (claims is null) return null;

        var activation = await _db.DesktopActivations.AsNoTracking().Include(a => a.License)
            .FirstOrDefaultAsync(a => a.Id == claims.ActivationId, ct);
        // Returns null, with no reason, for every failure, so callers cannot tell a bad token from
        // a revoked license.
        if (activation?.License is null || !activation.IsActive) return null;

        // A subscription's usable state rides the account's plan, not a key or
        // a clock of its own, so the token must answer for that too - otherwise
        // a cancelled subscriber keeps sync and cloud databases forever.
        if (activation.License.Kind == DesktopLicenseKind.Subscription &&
            await FollowSubscriptionAsync(activation.License, ct) is not null)
            return null;

        var now = DateTimeOffset.UtcNow;
        // Unusable only ever returns a failed outcome or null, so the Ok pattern matches exactly
        // when the license is unusable.
        if (Unusable(activation.License, now) is { Ok: false }) return null;

        // Entitlements, cloud end, plan and kind are read from the license as it is now; identity
        // fields such as the device and activation stay as the token signed them.
        return claims with
        {
            // The live answer is what the license says now.
            Entitlements = activation.License.Entitlements.ToArray(),
            CloudServicesUntilUtc = activation.License.CloudServicesUntilUtc,
            PlanCode = activation.License.PlanCode,
            Kind = activation.License.Kind switch
            {
                DesktopLicenseKind.Subscription => "subscription",
                DesktopLicenseKind.Trial => "trial",
                _ => "key",
            },
        };
    }

    // ----- Admin: License Manager ------------------------------------

    public async Task<PagedResult<DesktopLicenseDto>> ListAsync(
        PageRequest page, CancellationToken ct,
        DesktopLicenseKind? kind = null, string? product = null)
    {
        var query = _db.DesktopLicenses.AsNoTracking().Include(l => l.Activations).AsQueryable();
        if (kind is { } k) query = query.Where(l => l.Kind == k);
        // An unknown product value leaves the query unfiltered.
        if (!string.IsNullOrWhiteSpace(product))
        {
            // Computed per row (MaxDevices/MaxMobileDevices are per-license), so
            // filter in SQL rather than after paging.
            query = product.Trim().ToLowerInvariant() switch
            {
                "combo" => query.Where(l => l.MaxDevices > 0 && l.MaxMobileDevices > 0),
                "mobile" => query.Where(l => l.MaxDevices <= 0 && l.MaxMobileDevices > 0),
                "desktop" => query.Where(l => l.MaxDevices > 0 && l.MaxMobileDevices <= 0),
                _ => query,
            };
        }
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // The search is wrapped in wildcards so it matches anywhere in the field; ILike makes
            // it case-insensitive.
            var term = $"%{page.Search.Trim()}%";
            query = query.Where(l =>
                EF.Functions.ILike(l.CustomerName, term) ||
                (l.CustomerPhone != null && EF.Functions.ILike(l.CustomerPhone, term)) ||
                (l.CustomerEmail != null && EF.Functions.ILike(l.CustomerEmail, term)) ||
                (l.OrderRef != null && EF.Functions.ILike(l.OrderRef, term)) ||
                EF.Functions.ILike(l.KeyHint, term));
        }
        // The count is taken before ordering and paging, so total covers every filtered row, not
        // just this page.
        var total = await query.CountAsync(ct);
        // Licenses with no activations sort by creation time, because Max over an empty set yields
        // null once cast to nullable.
        var latest = query.OrderByDescending(l =>
            l.Activations.Max(a => (DateTimeOffset?)a.LastSeenAtUtc) ?? l.CreatedAtUtc);
        var rows = await latest.Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);
        return new PagedResult<DesktopLicenseDto>(rows.Select(ToDto).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>Reads an app version such as "v1.4.2-beta" as a
    /// <see cref="Version"/>; a missing or unreadable one reads as 0.0.</summary>
    public static Version ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new Version(0, 0);
        // Drops a leading "v" and any pre-release or build suffix. Example: "v1.4.2-beta" gives
        // "1.4.2", and "2" becomes "2.0" because Version.TryParse needs at least two parts.
        var core = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return Version.TryParse(core.Contains('.') ? core : core + ".0", out var parsed) ? parsed : new Version(0, 0);
    }

    public async Task<Result<DesktopLicenseDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var license = await _db.DesktopLicenses.AsNoTracking().Include(l => l.Activations)
            .FirstOrDefaultAsync(l => l.Id == id, ct);
        return license is null ? Error.NotFound("License not found.") : Result.Success(ToDto(license));
    }

    public Task<Result<DesktopLicenseIssuedDto>> IssueAsync(IssueDesktopLicenseInput input, CancellationToken ct) =>
        IssueAsync(input, null, ct);

    /// <summary>Creates a key. When the caller has accepted a payment it passes
    /// the row that records it, so the key and the receipt commit together.</summary>
    internal async Task<Result<DesktopLicenseIssuedDto>> IssueAsync(
        IssueDesktopLicenseInput input, DesktopLicensePayment? settles, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.CustomerName))
            return Error.Validation("Customer name is required.");
        // 0 computers and 0 phones would key a license that cannot activate
        // anywhere at all - a typo, not an intent - so at least one is required.
        if (ValidateSeats(input.MaxDevices, input.MaxMobileDevices) is { } seatsErr) return seatsErr;
        if (await ValidatePlanAsync(input.PlanCode, ct) is { } planErr) return planErr;
        if (ValidateEntitlements(input.Entitlements) is { } featErr) return featErr;

        // A paid key cannot be issued without saying where the money is.
        if (input.Payment?.Validate() is { } payErr) return Error.Validation(payErr);
        // Run before any write, so a duplicate reference issues no key.
        if (input.Payment is { } settled && await ReferenceUsedAsync(settled, ct))
            return Error.Conflict("This transaction / receipt number has already been recorded.");

        // Connecting the key to an account lets the customer activate it by
        // signing in, without typing the key.
        Guid? owner = null;
        if (!string.IsNullOrWhiteSpace(input.AccountLogin))
        {
            var resolved = await FindAccountAsync(input.AccountLogin, ct);
            if (resolved.IsFailure) return resolved.Error;
            owner = resolved.Value;
        }

        var key = NewKey();
        var license = new DesktopLicense
        {
            KeyHash = DesktopLicenseToken.HashKey(key),
            KeyHint = DesktopLicenseToken.NormalizeKey(key)[^4..],
            OwnerUserId = owner,
            CustomerName = input.CustomerName.Trim(),
            CustomerPhone = Blank(input.CustomerPhone),
            CustomerEmail = Blank(input.CustomerEmail),
            OrderRef = Blank(input.OrderRef),
            Notes = Blank(input.Notes),
            PlanCode = input.PlanCode.Trim().ToLowerInvariant(),
            MaxDevices = input.MaxDevices,
            MaxMobileDevices = input.MaxMobileDevices,
            ExpiresAtUtc = input.ExpiresAtUtc,
            CloudServicesUntilUtc = input.CloudServicesUntilUtc,
        };
        license.Entitlements = EntitlementsFor(license, input.Entitlements);
        _db.DesktopLicenses.Add(license);
        // The two are one fact: the customer holds something because money was
        // taken. Putting the payment in the same save never leaves a buyer with
        // a key and no record, or a receipt that issued nothing.
        if (settles is not null) settles.LicenseId = license.Id;
        if (input.Payment is { } paid)
            _db.DesktopLicensePayments.Add(RecordedPayment(license.Id, paid,
                DesktopPaymentPurpose.Purchase, input.PlanCode));
        // One save commits the key, the settled row and the new payment together, or none of them.
        await _db.SaveChangesAsync(ct);
        // Cache invalidation comes after the save, so a re-read cannot pick up the old state.
        await InvalidateOwnersAsync(ct, owner);
        // The key is shown exactly once; after this only its hash remains, so
        // a lost key means revoking and issuing a new one, never "resend".

        return Result.Success(new DesktopLicenseIssuedDto(key, ToDto(license)));
    }

    /// <summary>Whether a non-rejected desktop license payment already carries
    /// this number - bank transaction id or receipt number. A free-text field
    /// is exactly what a cashier rekeys, so without this the same receipt could
    /// unlock the system twice. Comped entries carry no number worth checking.</summary>
    internal async Task<bool> ReferenceUsedAsync(OfflinePaymentInput pay, CancellationToken ct)
    {
        if (pay.IsComplimentary) return false;
        // A blank reference is never a duplicate, so any number of payments may have none.
        if (Blank(pay.Reference) is not { } reference) return false;
        return await _db.DesktopLicensePayments.AnyAsync(x =>
            x.Reference == reference &&
            x.Status != PaymentVerificationStatus.Rejected, ct);
    }

    /// <summary>The audit of a sale that really happened: the cash received
    /// after any reduction, with the reduction itself recorded beside it so
    /// volume and margin reporting can always see both.</summary>
    internal static DesktopLicensePayment RecordedPayment(
        Guid licenseId, OfflinePaymentInput pay, DesktopPaymentPurpose purpose, string? planCode)
    {
        var now = DateTimeOffset.UtcNow;
        return new DesktopLicensePayment
        {
            LicenseId = licenseId,
            Purpose = purpose,
            Status = PaymentVerificationStatus.Verified,
            Method = pay.Method,
            MethodLabel = OfflinePaymentInput.Label(pay.Method),
            Amount = pay.Received,
            DiscountAmount = pay.Discount,
            DiscountLabel = pay.Discount > 0 ? Blank(pay.DiscountLabel) : null,
            IsComplimentary = pay.IsComplimentary,
            Reference = Blank(pay.Reference),
            Note = Blank(pay.Note),
            PlanCode = planCode?.Trim().ToLowerInvariant(),
            SubmittedAtUtc = now,
            ReviewedAtUtc = now,
        };
    }

    /// <summary>
    /// Finds the platform account a license number is meant for - a phone
    /// number or an e-mail address, entered by a person taking payment. A
    /// phone number is resolved to its canonical mobile form, so the customer
    /// is found whether it was typed as +880 or the ordinary 01... form. A
    /// number shared by more than one account is refused outright rather than
    /// guessing one of them.
    /// </summary>
    private async Task<Result<Guid>> FindAccountAsync(string login, CancellationToken ct)
    {
        login = login.Trim();
        var notFound = Error.Validation(
            "No Cytanex account uses " + login + ". "
            + "Ask the customer to sign up first, then connect it.");

        if (login.Contains('@'))
        {
            var lower = login.ToLowerInvariant();
            // Take(2) is enough to tell "exactly one" from "several"; any count other than one,
            // including two, reads as not found.
            var ids = await _db.AccountProfiles.IgnoreQueryFilters().AsNoTracking()
                .Where(p => p.Email.ToLower() == lower)
                .OrderBy(p => p.UserId)
                .Select(p => p.UserId).Take(2).ToListAsync(ct);
            // Ordered by UserId only so the two rows taken are chosen the same way every time.
            return ids.Count == 1 ? Result.Success(ids[0]) : notFound;
        }

        // A phone number is resolved through the account-profile index,
        // which normalises every spelling to one canonical form.
        var phone = PhoneIdentity.CanonicalBdMobile(login);
        if (phone is null) return notFound;
        // Without a profile service no phone number can resolve, so every phone login reads as not
        // found.
        var ids2 = _profiles is null
            ? Array.Empty<Guid>()
            : await _profiles.UserIdsByPhoneAsync(phone, ct);
        if (ids2.Count == 0) return notFound;
        return ids2.Count == 1
            ? Result.Success(ids2[0])
            : Error.Validation("More than one account uses " + login + ". "
                + "Use the customer's e-mail instead.");
    }

    public async Task<Result<DesktopLicenseDto>> UpdateAsync(Guid id, UpdateDesktopLicenseInput input, CancellationToken ct)
    {
        var license = await _db.DesktopLicenses.Include(l => l.Activations).FirstOrDefaultAsync(l => l.Id == id, ct);
        if (license is null) return Error.NotFound("License not found.");
        // Kept so that both the old and the new owner have their cached entitlements dropped after
        // a reassignment.
        var ownerBefore = license.OwnerUserId;

        // Only a customer key can be connected to an account here. Empty clears
        // it, leaving a licence you can connect later.
        if (input.AccountLogin is not null && license.Kind == DesktopLicenseKind.Key)
        {
            if (string.IsNullOrWhiteSpace(input.AccountLogin))
            {
                license.OwnerUserId = null;
            }
            else
            {
                var resolved = await FindAccountAsync(input.AccountLogin, ct);
                if (resolved.IsFailure) return resolved.Error;
                license.OwnerUserId = resolved.Value;
            }
        }

        if (input.CustomerName is { } name)
        {
            if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Customer name is required.");
            license.CustomerName = name.Trim();
        }
        if (input.CustomerPhone is not null) license.CustomerPhone = Blank(input.CustomerPhone);
        if (input.CustomerEmail is not null) license.CustomerEmail = Blank(input.CustomerEmail);
        if (input.Notes is not null) license.Notes = Blank(input.Notes);

        if (input.PlanCode is { } plan)
        {
            if (await ValidatePlanAsync(plan, ct) is { } planErr) return planErr;
            license.PlanCode = plan.Trim().ToLowerInvariant();
        }
        // A field left out keeps its current value; the resulting pair is validated together, so
        // clearing phones on a computer-less license is refused.
        if (input.MaxDevices is not null || input.MaxMobileDevices is not null)
        {
            var computers = input.MaxDevices ?? license.MaxDevices;
            var phones = input.MaxMobileDevices ?? license.MaxMobileDevices;
            if (ValidateSeats(computers, phones) is { } seatsErr) return seatsErr;
            license.MaxDevices = computers;
            license.MaxMobileDevices = phones;
        }
        // An absent Entitlements leaves the set alone; a present one (even
        // empty) sets it exactly. Either way local use is never switched off.
        if (input.Entitlements is not null && ValidateEntitlements(input.Entitlements) is { } featErr) return featErr;
        // Always runs, even when nothing about entitlements was sent, so a seat change that makes
        // the license a combo adds multiDevice.
        license.Entitlements = EntitlementsFor(license, input.Entitlements ?? license.Entitlements);

        // Clearing takes precedence over a new date sent in the same request.
        if (input.ClearExpiry) license.ExpiresAtUtc = null;
        else if (input.ExpiresAtUtc is { } exp) license.ExpiresAtUtc = exp;
        if (input.ClearCloudUntil) license.CloudServicesUntilUtc = null;
        else if (input.CloudServicesUntilUtc is { } cloud) license.CloudServicesUntilUtc = cloud;

        var stopped = false;
        // Setting the current status again changes nothing and sends no cancellation event.
        if (input.Status is { } status && status != license.Status)
        {
            // Any move away from Active counts as the customer stopping.
            if (status != DesktopLicenseStatus.Active) stopped = true;
            license.Status = status;
            if (status == DesktopLicenseStatus.Revoked)
            {
                license.RevokedAtUtc = DateTimeOffset.UtcNow;
                license.RevocationReason = Blank(input.Reason);
            }
            else if (status == DesktopLicenseStatus.Active)
            {
                // Going back to Active clears the revocation; moving to Suspended keeps any
                // earlier revocation fields.
                license.RevokedAtUtc = null;
                license.RevocationReason = null;
            }
        }

        await _db.SaveChangesAsync(ct);
        await InvalidateOwnersAsync(ct, ownerBefore, license.OwnerUserId);

        // Report the stop as a cancellation, with the new status as its reason.
        if (stopped && _conversions is not null)
            await _conversions.TrackAsync(new ConversionEvent(
                "SubscriptionCancel",
                $"cancel.desktop.{license.Id:N}.{DateTimeOffset.UtcNow:yyyyMMddHHmm}",
                DateTimeOffset.UtcNow,
                new ConversionSubject(Email: license.CustomerEmail, Phone: license.CustomerPhone),
                Properties: new Dictionary<string, string>
                {
                    ["content_type"] = "desktop_license",
                    ["reason"] = license.Status.ToString().ToLowerInvariant(),
                }), ct);
        return Result.Success(ToDto(license));
    }

    public async Task<Result<DesktopLicenseDto>> DeactivateDeviceAsync(Guid id, Guid activationId, CancellationToken ct)
    {
        var license = await _db.DesktopLicenses.Include(l => l.Activations).FirstOrDefaultAsync(l => l.Id == id, ct);
        var activation = license?.Activations.FirstOrDefault(a => a.Id == activationId);
        if (license is null || activation is null) return Error.NotFound("Device not found on this license.");
        // Releasing an already inactive device changes nothing and still returns the license.
        if (activation.IsActive)
        {
            activation.DeactivatedAtUtc = DateTimeOffset.UtcNow;
            activation.DeactivationReason = "Deactivated by Cytanex support";
            await _db.SaveChangesAsync(ct);
        }
        return Result.Success(ToDto(license));
    }

    public async Task<Result<DesktopLicenseDto>> RevokeAsync(Guid id, string? reason, CancellationToken ct)
    {
        var license = await _db.DesktopLicenses.Include(l => l.Activations).FirstOrDefaultAsync(l => l.Id == id, ct);
        if (license is null) return Error.NotFound("License not found.");

        // A revocation that left the seats bound would still let the devices
        // run until their tokens expired, so release them too - immediately.
        var now = DateTimeOffset.UtcNow;
        var notice = Blank(reason) ?? "Revoked by Cytanex support";
        // Inactive seats keep their own earlier deactivation time and reason.
        foreach (var a in license.Activations.Where(a => a.IsActive))
        {
            a.DeactivatedAtUtc = now;
            a.DeactivationReason = "License revoked: " + notice;
        }
        license.Status = DesktopLicenseStatus.Revoked;
        license.RevokedAtUtc = now;
        license.RevocationReason = notice;
        await _db.SaveChangesAsync(ct);
        await InvalidateOwnersAsync(ct, license.OwnerUserId);
        return Result.Success(ToDto(license));
    }

    public async Task<Result<DesktopLicenseDto>> ReinstateAsync(Guid id, CancellationToken ct)
    {
        // Activations are not loaded: reinstating never rebinds the devices released by the
        // revocation, so each must activate again.
        var license = await _db.DesktopLicenses.FirstOrDefaultAsync(l => l.Id == id, ct);
        if (license is null) return Error.NotFound("License not found.");
        if (license.Status != DesktopLicenseStatus.Revoked)
            return Error.Conflict("Only a revoked license can be reinstated.");
        license.Status = DesktopLicenseStatus.Active;
        license.RevokedAtUtc = null;
        license.RevocationReason = null;
        await _db.SaveChangesAsync(ct);
        await InvalidateOwnersAsync(ct, license.OwnerUserId);
        return Result.Success(ToDto(license));
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Resolves a plan and what it may use. The option lists come from
    /// the plan itself, so a new add-on in the web app is available here without
    /// any code change; <c>null</c> when no plan has that code.</summary>
    internal async Task<(string[] Features, DesktopPlanLimits Limits)?> PlanForTokenAsync(
        string planCode, CancellationToken ct)
    {
        var code = planCode;
        // The code is compared exactly as stored on the license; it is lower-cased and trimmed
        // when issued or updated.
        var plan = await _db.Plans.AsNoTracking().Where(p => p.Code == code)
            .Select(p => new
            {
                p.Name, p.MaxBusinesses, p.MaxUsers, p.MaxDevices, p.MaxBranches,
                p.MaxCounters, p.MaxWarehouses,
                // Enabled switches only; anything that is not a customer-facing
                // feature is filtered out below.
                Features = p.Features.Where(f => f.Enabled).Select(f => f.FeatureKey).ToList(),
            })
            .FirstOrDefaultAsync(ct);
        if (plan is null) return null;
        // Keeps only keys the token may carry, without duplicates and in ordinal order, so the
        // same plan always signs the same list.
        var features = plan.Features.Where(KnownFeatures.Contains).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray();
        return (features, new DesktopPlanLimits
        {
            Name = plan.Name,
            MaxBusinesses = plan.MaxBusinesses,
            MaxUsers = plan.MaxUsers,
            MaxDevices = plan.MaxDevices,
            MaxBranches = plan.MaxBranches,
            MaxCounters = plan.MaxCounters,
            MaxWarehouses = plan.MaxWarehouses,
        });
    }

    private async Task<DesktopLicenseOutcome> IssueAsync(DesktopLicense license, DesktopActivation activation, DateTimeOffset now, CancellationToken ct)
    {
        // What the plan may use and how much it allows, resolved now: a plan
        // changed in the web admin reaches the computer at its next refresh.
        var plan = await PlanForTokenAsync(license.PlanCode, ct);
        var token = DesktopLicenseToken.Sign(new DesktopLicenseClaims
        {
            LicenseId = license.Id,
            ActivationId = activation.Id,
            KeyHint = license.KeyHint,
            CustomerName = license.CustomerName,
            PlanCode = license.PlanCode,
            Entitlements = license.Entitlements.ToArray(),
            MaxDevices = license.MaxDevices,
            DeviceId = activation.DeviceId,
            FingerprintHash = activation.FingerprintHash,
            IssuedAtUtc = now,
            ExpiresAtUtc = license.ExpiresAtUtc,
            CloudServicesUntilUtc = license.CloudServicesUntilUtc,
            Kind = license.Kind switch
            {
                DesktopLicenseKind.Subscription => "subscription",
                DesktopLicenseKind.Trial => "trial",
                _ => "key",
            },
            // Stable per computer, so reinstalling or updating the app cannot
            // change a customer's invoice series.
            SeriesCode = activation.SeriesCode,
            MaxMobileDevices = license.MaxMobileDevices,
            Platform = activation.Platform,
            PlanFeatures = plan?.Features,
            PlanLimits = plan?.Limits,
        }, _signer.Key!);
        return new DesktopLicenseOutcome(token, null, null, null);
    }

    private static DesktopLicenseOutcome? Unusable(DesktopLicense license, DateTimeOffset now)
    {
        if (license.Status == DesktopLicenseStatus.Revoked)
            return DesktopLicenseOutcome.Fail("revoked", "This license has been revoked. Please contact Cytanex support.");
        if (license.Status == DesktopLicenseStatus.Suspended)
            return DesktopLicenseOutcome.Fail("suspended", "This license is suspended. Please contact Cytanex support.");
        // The license is still usable at the exact expiry instant; it fails only after it.
        if (license.ExpiresAtUtc is { } exp && now > exp)
            return DesktopLicenseOutcome.Fail("expired", "This license has expired.");
        return null;
    }

    private static void Touch(DesktopActivation a, DesktopActivateRequest input, DateTimeOffset now)
    {
        a.LastSeenAtUtc = now;
        // A reinstall or upgrade can change these, so keep them fresh.
        if (!string.IsNullOrWhiteSpace(input.AppVersion)) a.AppVersion = Trim(input.AppVersion, 32);
        if (!string.IsNullOrWhiteSpace(input.OsVersion)) a.OsVersion = Trim(input.OsVersion, 120);
        if (!string.IsNullOrWhiteSpace(input.DeviceName)) a.DeviceName = Trim(input.DeviceName, 120);
    }

    private static DesktopLicenseOutcome NotConfigured() =>
        DesktopLicenseOutcome.Fail("not_configured", "Activation is temporarily unavailable. Please try again later.");

    private async Task<Error?> ValidatePlanAsync(string code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return Error.Validation("Choose the plan this license unlocks.");
        var normalized = code.Trim().ToLowerInvariant();
        var exists = await _db.Plans.AnyAsync(p => p.Code == normalized, ct);
        return exists ? null : Error.Validation($"Unknown plan '{code}'.");
    }

    /// <summary>Every key must be a known application feature. A misspelling
    /// is rejected rather than silently granting nothing, which would look
    /// exactly like the customer not having paid.</summary>
    private static Error? ValidateEntitlements(IEnumerable<string>? entitlements)
    {
        // A null list counts as no entitlements and passes.
        var unknown = (entitlements ?? Array.Empty<string>())
            .Where(e => !DesktopEntitlements.All.Contains(e)).ToList();
        return unknown.Count == 0 ? null : Error.Validation($"Unknown entitlement(s): {string.Join(", ", unknown)}.");
    }

    /// <summary>Seat counts are per-license and must choose at least one
    /// product; a desktop PC and a phone are separate activation pools, so one
    /// value per kind is exactly the commercial model.</summary>
    private static Error? ValidateSeats(int computers, int phones)
    {
        const int ceiling = 100;
        if (computers < 0 || computers > ceiling || phones < 0 || phones > ceiling)
            return Error.Validation($"Devices must be between 0 and {ceiling}.");
        // Example: 0 computers and 0 phones fails; 0 and 1 passes; 101 fails the range check
        // first.
        return computers + phones >= 1 ? null
            : Error.Validation("A license needs at least one computer or one phone.");
    }

    /// <summary>A license for both computers and phones always carries the
    /// multi-device entitlement.</summary>
    internal static List<string> EntitlementsFor(DesktopLicense license, IReadOnlyList<string> requested)
    {
        var set = NormalizeEntitlements(requested);
        // Only combo licenses gain multiDevice, and it is never removed here, so dropping to one
        // product keeps any that was already set.
        if (license.MaxDevices > 0 && license.MaxMobileDevices > 0 &&
            !set.Contains("multiDevice"))
            set = NormalizeEntitlements([.. set, "multiDevice"]);
        return set;
    }

    private static List<string> NormalizeEntitlements(IReadOnlyList<string> entitlements) =>
        (entitlements ?? Array.Empty<string>()).Append("localUse")
        .Distinct().OrderBy(e => e).ToList();

    /// <summary>WELTERIA-XXXXX-XXXXX-XXXXX-XXXXX - 20 characters of randomness from an
    /// alphabet with the look-alikes removed, shown once and stored only as a
    /// hash.</summary>
    private static string NewKey()
    {
        // 32 symbols without I, O, 0 or 1, so each of the 20 characters adds 5 bits: 100 bits per
        // key.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        Span<char> chars = stackalloc char[20];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];
        var s = new string(chars);
        return $"WELTERIA-{s[..5]}-{s[5..10]}-{s[10..15]}-{s[15..]}";
    }

    /// <summary>The admin view of a license: every activation, newest first, with the live
    /// computer and phone seats counted apart.</summary>
    internal static DesktopLicenseDto ToDto(DesktopLicense l)
    {
        var active = l.Activations.Where(a => a.IsActive).ToList();
        return new DesktopLicenseDto(
            l.Kind, l.Id, l.KeyHint ?? "", l.CustomerName, l.CustomerPhone, l.CustomerEmail, l.OrderRef, l.Notes,
            l.PlanCode, l.MaxDevices, l.Entitlements.ToList(), l.Status, l.ExpiresAtUtc, l.CloudServicesUntilUtc,
            l.CreatedAtUtc,
            active.Count(a => a.Platform != DesktopPlatform.Android),
            l.Activations.OrderByDescending(a => a.ActivatedAtUtc)
                .Select(a => new DesktopActivationDto(a.Id, a.DeviceName ?? "", a.DeviceId, a.AppVersion, a.OsVersion,
                    a.ActivatedAtUtc, a.LastSeenAtUtc, a.DeactivatedAtUtc, a.DeactivationReason, a.Platform, a.SeriesCode))
                .ToList(),
            l.MaxMobileDevices,
            active.Count(a => a.Platform == DesktopPlatform.Android),
            l.MaxDevices > 0 && l.MaxMobileDevices > 0 ? "combo" : l.MaxDevices <= 0 && l.MaxMobileDevices > 0 ? "mobile" : "desktop",
            l.OwnerUserId != null);
    }

    /// <summary>One row per linked shop: when it last synced, what its device last reported and
    /// how many changes it sent in the last day and week. A shop is quiet when nothing was heard
    /// from it for <see cref="DesktopSyncQuery.QuietDays"/>, stale when its last sync is older
    /// than a day, and has a problem when the device parks changes or reports a health other
    /// than synced.</summary>
    public async Task<DesktopSyncOverviewDto> SyncOverviewAsync(DesktopSyncQuery query, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var daySince = now.AddDays(-1);
        var weekSince = now.AddDays(-7);
        var quietSince = now.AddDays(-Math.Max(1, query.QuietDays));

        var links = await (
            from m in _db.DesktopManagedBusinesses.AsNoTracking()
            join l in _db.DesktopLicenses.AsNoTracking() on m.LicenseId equals l.Id
            join b in _db.Businesses.IgnoreQueryFilters().AsNoTracking() on m.BusinessId equals b.Id
            join a in _db.DesktopActivations.AsNoTracking() on m.ActivationId equals a.Id into acts
            from a in acts.DefaultIfEmpty()
            select new
            {
                Link = m, BusinessName = b.Name, l.Kind, l.CustomerName, l.KeyHint, l.CloudServicesUntilUtc,
                DeviceName = a != null ? a.DeviceName : null,
                AppVersion = a != null ? a.AppVersion : null,
                LastSeen = a != null ? (DateTimeOffset?)a.LastSeenAtUtc : null,
            }).ToListAsync(ct);
        var changes = await _db.DesktopSyncReceipts.AsNoTracking()
            .Where(r => r.AppliedAtUtc >= weekSince)
            .GroupBy(r => r.BusinessId)
            .Select(g => new { g.Key, Week = g.Count(), Day = g.Count(r => r.AppliedAtUtc >= daySince) })
            .ToDictionaryAsync(x => x.Key, ct);

        var rows = links.Select(x =>
        {
            var m = x.Link;
            changes.TryGetValue(m.BusinessId, out var c);
            return new DesktopSyncRowDto(m.BusinessId, x.BusinessName, m.LicenseId, x.Kind, x.CustomerName,
                x.KeyHint ?? "", m.HeartbeatDeviceName ?? x.DeviceName ?? "", m.HeartbeatAppVersion ?? x.AppVersion,
                m.Mode, m.LinkedAtUtc, m.LastSyncAtUtc, x.LastSeen, c?.Day ?? 0, c?.Week ?? 0, x.CloudServicesUntilUtc,
                m.HeartbeatAtUtc, m.DeviceLastSyncAtUtc, m.PendingCount, m.ParkedCount, m.Health, m.HealthReason);
        }).ToList();

        bool Never(DesktopSyncRowDto r) => r.LastSyncAtUtc is null;
        bool Stale(DesktopSyncRowDto r) => r.LastSyncAtUtc is { } at && at < daySince;
        bool Problem(DesktopSyncRowDto r) => r.Parked > 0
            || (r.Health is { Length: > 0 } h && !h.Equals("synced", StringComparison.OrdinalIgnoreCase));
        bool Quiet(DesktopSyncRowDto r) =>
            new[] { r.LastSyncAtUtc, r.DeviceLastSeenAtUtc, r.HeartbeatAtUtc }.Max() is not { } heard || heard < quietSince;
        bool NoHeartbeat(DesktopSyncRowDto r) => r.HeartbeatAtUtc is null;
        bool Healthy(DesktopSyncRowDto r) => !Never(r) && !Stale(r) && !Problem(r);

        IEnumerable<DesktopSyncRowDto> shown = rows;
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            shown = shown.Where(r => r.BusinessName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (r.CustomerName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || r.KeyHint.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.DeviceName.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        shown = query.Filter?.Trim().ToLowerInvariant() switch
        {
            "healthy" => shown.Where(Healthy),
            "stale" => shown.Where(Stale),
            "never" or "neversynced" => shown.Where(Never),
            "quiet" => shown.Where(Quiet),
            "problems" or "problem" => shown.Where(Problem),
            "noheartbeat" => shown.Where(NoHeartbeat),
            _ => shown,
        };
        shown = query.Sort?.Trim().ToLowerInvariant() switch
        {
            "name" => shown.OrderBy(r => r.BusinessName, StringComparer.OrdinalIgnoreCase),
            "changes" => shown.OrderByDescending(r => r.Changes7d),
            "version" => shown.OrderBy(r => ParseVersion(r.AppVersion)),
            "linked" => shown.OrderByDescending(r => r.LinkedAtUtc),
            _ => shown.OrderByDescending(r => r.LastSyncAtUtc ?? DateTimeOffset.MinValue),
        };
        var list = shown.ToList();
        var size = Math.Clamp(query.PageSize, 1, 200);
        var pageNo = Math.Max(1, query.Page);

        return new DesktopSyncOverviewDto(
            rows.Count, rows.Count(Healthy), rows.Count(Stale), rows.Count(Never), rows.Sum(r => r.Changes24h),
            list.Skip((pageNo - 1) * size).Take(size).ToList(), list.Count, pageNo, size,
            rows.Count(Quiet), rows.Count(Problem), rows.Count(NoHeartbeat));
    }

    private static DesktopDeviceDto ToDevice(DesktopActivation a) =>
        new(a.Id, a.DeviceName, a.ActivatedAtUtc, a.LastSeenAtUtc, a.AppVersion);

    private static string? Trim(string? s, int max)
    {
        var t = (s ?? "").Trim();
        // Returns at most max characters after trimming; null or blank input gives an empty
        // string, not null, which the caller's Length check relies on.
        return t.Length <= max ? (s ?? "").Trim() : t[..max];
    }

    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
