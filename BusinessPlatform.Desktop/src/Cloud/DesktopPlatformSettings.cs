using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Infrastructure.Services;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// The BKASH / wallet details a signed-in customer pays into for plan
/// subscriptions and SMS top-ups, read from the cloud platform. When the
/// cloud gives no answer, the local settings are used instead.
/// </summary>
public sealed class DesktopPlatformSettings : IPlatformSettingsService
{
    private readonly PlatformSettingsService _local;
    private readonly DesktopCloudSession _session;
    private readonly CloudClient _cloud;

    public DesktopPlatformSettings(
        PlatformSettingsService local, DesktopCloudSession session, CloudClient cloud)
    {
        _local = local;
        _session = session;
        _cloud = cloud;
    }

    public async Task<PlatformPaymentInfoDto> GetPaymentInfoAsync(CancellationToken ct)
    {
        var (r, _) = await CloudSmsAccess.CallAsync(_session, t => _cloud.PaymentInfoAsync(t, ct), ct);
        // A failed or empty cloud call falls back to the locally stored details, whose QR path is
        // returned as stored and not made absolute.
        if (r?.Value is not { } info)
            return await _local.GetPaymentInfoAsync(ct);

        // Cloud serves a root-relative path; make it fully qualified so an
        // <img src> on the desktop resolves against the live cloud host.
        return info with { QrImageUrl = _cloud.Absolute(info.QrImageUrl) };
    }

    // Writes go to the local settings.
    public Task<PlatformPaymentInfoDto> UpdatePaymentInfoAsync(
        PlatformPaymentInfoDto info, CancellationToken ct)
        => _local.UpdatePaymentInfoAsync(info, ct);

    /// <summary>
    /// Plain key/value settings are always read and written locally and never reach the cloud.
    /// </summary>
    public Task<string?> GetAsync(string key, CancellationToken ct) => _local.GetAsync(key, ct);
    public Task SetAsync(string key, string value, CancellationToken ct) => _local.SetAsync(key, value, ct);
}
