namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Keys into the platform-level key/value settings store — the "payment" ones a subscriber
/// pays against.</summary>
public static class PlatformSettingKeys
{
    /// <summary>
    /// Values are read and written through IPlatformSettingsService; renaming a key orphans the
    /// stored value.
    /// </summary>
    public const string BkashNumber = "payment.bkash.number";
    public const string BkashQrUrl = "payment.bkash.qr_url";
    public const string PaymentInstructions = "payment.instructions";
    /// <summary>
    /// The "bn" suffix marks the localised variant of PaymentInstructions.
    /// </summary>
    public const string PaymentInstructionsBn = "payment.instructions.bn";
}
