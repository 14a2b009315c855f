using BusinessPlatform.Domain.Support;

namespace BusinessPlatform.Api.Controllers;

/// <summary>One error occurrence, deduplicated by fingerprint where applicable.</summary>
public sealed record ErrorLogRowDto(System.Guid Id, System.DateTimeOffset OccurredAtUtc,
    ErrorLevel Level, string Source, string Category, string Event, string Message,
    string Fingerprint, int Occurrences, string? Method, string? Path, int? StatusCode,
    System.Guid? UserId, System.Guid? BusinessId, string? IpAddress, string? Country);
