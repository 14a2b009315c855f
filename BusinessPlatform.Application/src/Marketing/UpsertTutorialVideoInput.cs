using System;

namespace BusinessPlatform.Application.Marketing;

/// <summary>Input for creating or updating a tutorial video.</summary>
public sealed record UpsertTutorialVideoInput(
    string PlaylistSlug,
    string YoutubeIdOrUrl,
    string TitleBn,
    string TitleEn,
    string SummaryBn,
    string SummaryEn,
    int DurationSeconds,
    DateOnly PublishedOn,
    string LessonKey,
    int SortOrder,
    bool IsPublished,
    bool IsStorefrontPromo = false,
    string PromoPlacement = "both",
    bool PromoAutoplay = false,
    string? VideoKey = null,
    string? PosterKey = null,
    string? PageTags = null,
    bool ShowOnGettingStarted = false,
    int GettingStartedOrder = 0
);
