namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Platform-wide key/value settings — the "payment" keys the dashboard shows a subscriber.</summary>
public interface IPlatformSettingsService
{
    /// <summary>
    /// Built from the payment keys in PlatformSettingKeys.
    /// </summary>
    Task<PlatformPaymentInfoDto> GetPaymentInfoAsync(CancellationToken ct);

    /// <summary>Replace one key; a null or blank value clears it.</summary>
    Task<PlatformPaymentInfoDto> UpdatePaymentInfoAsync(PlatformPaymentInfoDto info, CancellationToken ct);

    /// <summary>Free-form read for the rest of the platform — same table as the payment keys above.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Free-form write for the rest of the platform — stamps who last changed it, like the payment
    /// keys. A null or blank value clears it.</summary>
    Task SetAsync(string key, string? value, CancellationToken ct);
}
