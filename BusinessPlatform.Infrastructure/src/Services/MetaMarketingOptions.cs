namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Configuration for the Meta (Facebook) Conversions API marketing events — bound from the
/// "Marketing:Meta" configuration section.
/// </summary>
public sealed class MetaMarketingOptions
{
    /// <summary>
    /// Must match the configuration section these options are bound from. If it is renamed, binding
    /// finds nothing and every property keeps its default.
    /// </summary>
    public const string SectionName = "Marketing:Meta";

    public string? PixelId { get; set; }

    public string? AccessToken { get; set; }

    /// <summary>Graph API version — pinned so the payload contract doesn't drift under us.</summary>
    public string ApiVersion { get; set; } = "v21.0";

    /// <summary>The Graph API's address (Marketing:Meta:BaseUrl).</summary>
    public string BaseUrl { get; set; } = "https://graph.facebook.com";

    /// <summary>Optional test-event code — DO NOT set this in production.</summary>
    public string? TestEventCode { get; set; }
}
