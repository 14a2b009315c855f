/*
 * Purge queue snapshot: pending and stuck counts at AsOfUtc, plus job rows.
 */
namespace BusinessPlatform.Api.Controllers;

public sealed record PurgeQueueDto(
    int Pending, int Stuck, System.DateTimeOffset AsOfUtc,
    System.Collections.Generic.IReadOnlyList<PurgeJobDto> Jobs);
