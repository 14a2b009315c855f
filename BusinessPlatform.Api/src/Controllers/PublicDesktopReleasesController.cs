/*
 * Declares two immutable records, one grouping releases with a history list and one holding a
 * single update feed entry.
 */
namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Mobile and Android default to null, so callers may omit them.
/// </summary>
public sealed record PublicDesktopReleases(DesktopReleaseDto Lifetime, DesktopReleaseDto Cloud, IReadOnlyList<DesktopReleaseDto> History, DesktopReleaseDto? Mobile = null, DesktopReleaseDto? Android = null);

public sealed record MobileUpdateFeed(string Version, string Url, string Sha512, long SizeBytes, string NotesEn, string NotesBn, DateTimeOffset PublishedAtUtc);
