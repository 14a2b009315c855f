/*
 * Immutable record pairing an item key with completion state and a position in seconds.
 */
using System;

namespace BusinessPlatform.Application.Marketing;

public sealed record LearningItemDto(
    string ItemKey,
    bool Completed,
    int PositionSeconds,
    DateTimeOffset UpdatedAtUtc);
