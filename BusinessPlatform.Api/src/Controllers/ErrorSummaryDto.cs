namespace BusinessPlatform.Api.Controllers;

/// <summary>Error and warning counts for the last 24 hours and last hour, with a per-source breakdown.</summary>
public sealed record ErrorSummaryDto(int Errors24h, int Warnings24h, int Errors1h, IReadOnlyList<ErrorSourceCountDto> BySource);

/// <summary>How many errors one source recorded.</summary>
public sealed record ErrorSourceCountDto(string Source, int Count);

/// <summary>What to clear: one recurring error by fingerprint, or everything older than a number of days.</summary>
public sealed record ClearErrorsInput(string? Fingerprint, int? OlderThanDays);
