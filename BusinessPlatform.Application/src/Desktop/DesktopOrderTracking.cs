namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Snapshot του tracking context που ο caller έστειλε στο order-placed endpoint
/// (event id, click/client ids, source URL, UTM τιμές, user agent, IP).
/// </summary>
public sealed record DesktopOrderTracking(
    string? EventId = null,
    string? Fbp = null,
    string? Fbc = null,
    string? GaClientId = null,
    string? SourceUrl = null,
    string? UtmSource = null,
    string? UtmMedium = null,
    string? UtmCampaign = null,
    string? UserAgent = null,
    string? IpAddress = null);

/// <summary>
/// Input για claim ενός order: το claim secret μαζί με τα στοιχεία της desktop συσκευής.
/// </summary>
public sealed record DesktopOrderClaimInput(
    string ClaimSecret,
    DesktopActivateRequest Device);
