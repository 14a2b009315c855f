namespace BusinessPlatform.Application.Marketing;

/// <summary>Best-effort subject of a conversion signal. Identifiers are
/// sensitive-by-policy: they must never reach an OpenTelemetry sink.</summary>
public sealed record ConversionSubject(
    Guid? UserId = null,
    string? Email = null,
    string? Phone = null,
    string? Fbp = null,
    string? Fbc = null,
    string? UserAgent = null,
    string? IpAddress = null,
    string? SourceUrl = null,
    string? GaClientId = null,
    string? FullName = null,
    string? Country = null,
    string? City = null);
