namespace BusinessPlatform.Application.Marketing;

/// <summary>Returned to admin write endpoints; same shape as the public listing.</summary>
public sealed record TutorialVideoDto(
    Guid   Id,
    string PlaylistSlug,
    string YoutubeId,
    string TitleBn,
    string TitleEn,
    string SummaryBn,
    string SummaryEn,
    int    DurationSeconds,
    DateOnly PublishedOn,
    string LessonKey,
    int    SortOrder,
    bool   IsPublished,
    bool   IsStorefrontPromo = false,
    string PromoPlacement    = "both",
    bool   PromoAutoplay     = false,
    string? VideoUrl         = null,
    string? PosterUrl        = null,
    string? VideoKey         = null,
    string? PosterKey        = null,
    string? PageTags         = null,
    bool   ShowOnGettingStarted  = false,
    int    GettingStartedOrder   = 0
);
