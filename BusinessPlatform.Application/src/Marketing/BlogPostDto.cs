using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Marketing;

/// <summary>A public blog/news entry — everything bilingual so /news reads in either language.</summary>
public sealed record BlogPostDto(
    Guid Id,
    string Slug,
    string Category,
    string TitleBn,
    string TitleEn,
    string ExcerptBn,
    string ExcerptEn,
    string BodyBn,
    string BodyEn,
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

/// <summary>The writable fields for creating/updating a post.</summary>
public sealed record UpsertBlogPostInput(
    string Slug,
    string Category,
    string TitleBn,
    string TitleEn,
    string ExcerptBn,
    string ExcerptEn,
    string BodyBn,
    string BodyEn,
    string CoverUrl,
    string CoverAltBn,
    string CoverAltEn,
    string Tags,
    string AuthorName,
    DateOnly PublishedOn,
    bool IsPublished,
    bool IsFeatured);
