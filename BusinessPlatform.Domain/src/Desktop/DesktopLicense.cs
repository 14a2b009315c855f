/*
 * Describes one desktop licence: its kind, plan, owner, stored key hash and hint, customer
 * details, device limits, entitlement codes, status, expiry and cloud cut-off. It also keeps
 * counts of device replacements, a revocation stamp and its activations. LifetimeCloud.IsOn takes
 * an entitlement collection and an optional cut-off, which Entitlements and CloudServicesUntilUtc
 * can supply.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Desktop;

public class DesktopLicense : AuditableEntity
{
    public DesktopLicenseKind Kind { get; set; }
    public string PlanCode { get; set; } = "pro";
    public Guid? OwnerUserId { get; set; }

    /// <summary>
    /// KeyHash is non-nullable and has no default, so it must be assigned before the licence is
    /// saved.
    /// </summary>
    public string KeyHash { get; set; } = default!;
    public string? KeyHint { get; set; }

    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerEmail { get; set; }
    public string? OrderRef { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// The limits start at one computer and zero phones.
    /// </summary>
    public int MaxDevices { get; set; } = 1;
    public int MaxMobileDevices { get; set; }
    /// <summary>
    /// Entitlements starts as an empty list, so a new licence holds no entitlement codes.
    /// </summary>
    public List<string> Entitlements { get; set; } = [];

    public DesktopLicenseStatus Status { get; set; }
    public DateTimeOffset? ExpiresAtUtc { get; set; }
    public DateTimeOffset? CloudServicesUntilUtc { get; set; }

    public int DeviceReplacements { get; set; }
    public DateTimeOffset? LastReplacementAtUtc { get; set; }

    public DateTimeOffset? RevokedAtUtc { get; set; }
    public string? RevocationReason { get; set; }

    public ICollection<DesktopActivation> Activations { get; set; } = new List<DesktopActivation>();
}
