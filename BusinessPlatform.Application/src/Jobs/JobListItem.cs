/*
 * Immutable summary row for a job list, combining the job's identity, party name, status, and its
 * spent, unbilled and billed amounts.
 */
using BusinessPlatform.Domain.Jobs;

namespace BusinessPlatform.Application.Jobs;

public sealed record JobListItem(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    DateOnly OpenedOn,
    string Title,
    JobStatus Status,
    string? LcNo,
    string? BlNo,
    decimal Spent,
    decimal SpentNotBilled,
    decimal Billed,
    DateTimeOffset CreatedAtUtc);
