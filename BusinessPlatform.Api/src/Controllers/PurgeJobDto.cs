/*
 * One queued purge job: attempt count, error text and next attempt time.
 */
namespace BusinessPlatform.Api.Controllers;

public sealed record PurgeJobDto(
    System.Guid Id, System.Guid? BusinessId, System.DateTimeOffset QueuedAtUtc,
    int Attempts, string Error, System.DateTimeOffset? NextAttemptAtUtc);
