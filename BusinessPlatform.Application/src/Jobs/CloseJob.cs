namespace BusinessPlatform.Application.Jobs;

/// <summary>Job-close gesture: confirm payments received + expense fully charged, and close.</summary>
public sealed record CloseJob(string? Note = null);
