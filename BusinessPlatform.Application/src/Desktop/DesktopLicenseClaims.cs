using BusinessPlatform.Domain.Desktop;

namespace BusinessPlatform.Application.Desktop;

/// <summary>What a signed desktop licence token says: the licence, the computer it is bound to,
/// its entitlements and dates, and the plan it runs on.</summary>
public sealed record DesktopLicenseClaims
{
    public Guid LicenseId { get; init; }
    public Guid ActivationId { get; init; }
    public string? KeyHint { get; init; }
    public string? CustomerName { get; init; }
    public string PlanCode { get; init; } = "";
    public string[] Entitlements { get; init; } = [];
    public int MaxDevices { get; init; }
    public int MaxMobileDevices { get; init; }
    public string DeviceId { get; init; } = "";
    public string? FingerprintHash { get; init; }
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? CloudServicesUntilUtc { get; init; }
    /// <summary>"key", "subscription" or "trial".</summary>
    public string Kind { get; init; } = "key";
    public string? SeriesCode { get; init; }
    public string? Platform { get; init; }
    public string[]? PlanFeatures { get; init; }
    public DesktopPlanLimits? PlanLimits { get; init; }

    /// <summary>Still usable at the exact expiry instant; expired only after it. No expiry never expires.</summary>
    public bool IsExpiredAt(DateTimeOffset now) => ExpiresAtUtc is { } expiry && now > expiry;

    /// <summary>The licence carries the cloud service and the cloud cut-off, if any, has not passed.</summary>
    public bool HasCloudService(string service, DateTimeOffset now) =>
        Entitlements.Contains(service) && (CloudServicesUntilUtc is not { } until || now <= until);

    /// <summary>Phones and tablets on the shop's Wi-Fi may write to it only with the Multi-device entitlement.</summary>
    public bool SharesWrites => Entitlements.Contains(DesktopEntitlements.MultiDevice);
}

/// <summary>The plan's name and limits, embedded in the token when it is issued.</summary>
public sealed class DesktopPlanLimits
{
    public string? Name { get; init; }
    public int MaxBusinesses { get; init; }
    public int MaxUsers { get; init; }
    public int MaxDevices { get; init; }
    public int MaxBranches { get; init; }
    public int MaxCounters { get; init; }
    public int MaxWarehouses { get; init; }
}
