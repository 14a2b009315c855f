/*
 * Immutable records carrying per-item learning progress to save and a per-user team summary of
 * completion counts and latest activity.
 */
namespace BusinessPlatform.Application.Marketing;

public sealed record LearningItemInput(string ItemKey, bool? Completed, int? PositionSeconds);

public sealed record SaveLearningInput(IReadOnlyList<LearningItemInput> Items);

public sealed record TeamLearningDto(Guid AegisUserId, int Completed, DateTimeOffset LastActivityUtc);
