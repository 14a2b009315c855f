using BusinessPlatform.Domain.Branches;

namespace BusinessPlatform.Application.Branches;

/// <summary>
/// One shift in <c>/api/shifts</c> — the POS "My Shift" screen,
/// the counter-shift report and the Z-report header.
/// Joined onto counter + opening / closing users so the client
/// never has to fan out to Directus on each shift row.
/// </summary>
public sealed record ShiftSummaryDto(
    Guid Id,
    string Number,
    Guid CounterId,
    string CounterName,
    ShiftStatus Status,
    Guid OpenedByUserId,
    string OpenedByName,
    DateTimeOffset OpenedAtUtc,
    decimal OpeningFloat,
    DateTimeOffset? ClosedAtUtc,
    string? ClosedByName,
    decimal CountedCash,
    decimal Difference);
