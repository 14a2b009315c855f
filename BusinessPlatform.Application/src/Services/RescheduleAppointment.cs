namespace BusinessPlatform.Application.Services;

/// <summary>Inputs for rescheduling an appointment.</summary>
public sealed record RescheduleAppointment(
    DateTimeOffset ScheduledStartUtc,
    DateTimeOffset? ScheduledEndUtc,
    Guid? ProviderId,
    string? Notes);
