/*
 * Holds SMS gateway settings, with SectionName naming their configuration section and defaults for
 * provider, base URL, country code, timeout and batch size.
 */
namespace BusinessPlatform.Sms;

public sealed class SmsOptions
{
    public const string SectionName = "Sms";

    public string Provider { get; set; } = "bulksmsbd";

    public string? ApiKey { get; set; }
    public string? SenderId { get; set; }

    public string BaseUrl { get; set; } = "https://bulksmsbd.net";

    public string DefaultCountryCode { get; set; } = "880";

    public int TimeoutSeconds { get; set; } = 15;

    public bool DryRun { get; set; }

    public int MaxRecipientsPerRequest { get; set; } = 300;

    /// <summary>
    /// True only when both ApiKey and SenderId are non-blank.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(SenderId);
}
