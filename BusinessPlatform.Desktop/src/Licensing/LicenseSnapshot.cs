using BusinessPlatform.Application.Desktop;

namespace BusinessPlatform.Desktop.Licensing;

/// <summary>The result of evaluating the currently loaded license envelope.</summary>
public sealed record LicenseSnapshot(
    LicenseStatus Status,
    DesktopLicenseClaims? Claims,
    string? Message,
    DateTimeOffset? LastRefreshUtc)
{
    /// <summary>
    /// True when the app may run: the status is valid and claims are loaded.
    /// </summary>
    public bool IsValid => Status == LicenseStatus.Valid && Claims is not null;
}
