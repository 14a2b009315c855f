using BusinessPlatform.Application.Marketing;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The browser's stored identifiers and attribution for the current session.</summary>
public sealed record MarketingIdentityRequest(
    string? Fbp,
    string? Fbc,
    string SourceUrl,
    string? GaClientId = null,
    AttributionInput? Attribution = null);

/// <summary>Request body for a single trackable marketing event.</summary>
public sealed record MarketingEventRequest(
    string EventName,
    string EventId,
    decimal? Value,
    string? CurrencyCode,
    Dictionary<string, string>? Properties,
    string SourceUrl,
    string? Fbp = null,
    string? Fbc = null,
    string? GaClientId = null);
