/*
 * Holds one desktop license as an immutable record: customer contact details, plan limits and
 * entitlements, status and expiry dates, its activations and counts of active devices.
 */
using BusinessPlatform.Domain.Desktop;

namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Callers that omit the trailing parameters get zero mobile devices, product "desktop" and no
/// account link.
/// </summary>
public sealed record DesktopLicenseDto(
    DesktopLicenseKind Kind,
    Guid Id,
    string KeyHint,
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerEmail,
    string? OrderRef,
    string? Notes,
    string PlanCode,
    int MaxDevices,
    IReadOnlyList<string> Entitlements,
    DesktopLicenseStatus Status,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? CloudServicesUntilUtc,
    DateTimeOffset CreatedAtUtc,
    int ActiveDevices,
    IReadOnlyList<DesktopActivationDto> Activations,
    int MaxMobileDevices = 0,
    int ActiveMobileDevices = 0,
    string Product = "desktop",
    bool ConnectedToAccount = false);
