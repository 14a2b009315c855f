namespace BusinessPlatform.Api.Controllers;

/// <summary>The admin single-error view: the row plus the Detail and the trace id,
/// user-agent, app version and a resolved user/tenant reference.</summary>
public sealed record ErrorLogDetailDto(ErrorLogRowDto Row, string Detail, string? TraceId,
    string? UserAgent, string? AppVersion, string? UserLabel, string? BusinessName);
