namespace BusinessPlatform.Api.Controllers;

/// <summary>Marketing opt-in toggle body (party marketing consent).</summary>
public sealed record MarketingConsentDto(bool OptedIn);
