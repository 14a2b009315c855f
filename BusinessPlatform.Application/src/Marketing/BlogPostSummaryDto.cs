using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Marketing;

/// <summary>Public-facing shape for a blog post.</summary>
public sealed record BlogPostSummaryDto(
    Guid Id,
    string Slug,
    string Category,
    string TitleBn,
    string TitleEn,
    string ExcerptBn,
    string ExcerptEn,
    string CoverUrl,
    string CoverAltBn,
    string CoverAltEn,
    string Tags,
    string AuthorName,
    DateOnly PublishedOn,
    DateTimeOffset? UpdatedAtUtc,
    bool IsPublished,
    bool IsFeatured,
    int ReadMinutesBn,
    int ReadMinutesEn);
