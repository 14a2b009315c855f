/*
 * Stores tutorial videos and serves them in playlists: the public list is read through a shared
 * cache, while editors get an uncached list, presigned upload links for video and poster files,
 * and create, update and delete. Create and update run input through Apply, which resolves the
 * playlist, checks that the entry has either an issued upload key or a YouTube id, and copies the
 * fields onto the entity. Create, update and delete each save first and then evict the public
 * cache key. Update and delete then remove files that are no longer referenced, logging instead of
 * failing if storage throws. Map resolves the playlist again on read and turns storage keys into
 * public URLs.
 */
using System.Text.RegularExpressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class TutorialVideoService : ITutorialVideoService
{
    /// <summary>A topic page can be tagged with a few sections - the getting-started guide spans several.</summary>
    public const int MaxPageTags = 12;

    /// <summary>
    /// Read by ListPublishedAsync and evicted after each write, so the public list refreshes on the
    /// next read instead of after the 10-minute TTL.
    /// </summary>
    private const string CacheKey = "public:tutorial-videos";
    /// <summary>
    /// CreateUploadTicket builds keys under these prefixes and IsIssuedKey requires them, so keys
    /// issued before a change here would stop validating.
    /// </summary>
    private const string VideoPrefix = "academy/videos/";
    private const string PosterPrefix = "academy/posters/";
    /// <summary>
    /// 2 GiB is 2,147,483,648 bytes, which overflows int; the 2L keeps the arithmetic in long.
    /// </summary>
    private const long MaxVideoBytes = 2L * 1024 * 1024 * 1024;
    private const long MaxPosterBytes = 5L * 1024 * 1024;

    // Each section's route maps to a playlist slug, so a screen tagged with its route groups its own videos.
    internal static readonly (string Slug, string Route)[] Sections =
    [
        ("dashboard", "/dashboard"),
        ("pos", "/pos"),
        ("parties", "/parties"),
        ("inventory", "/products"),
        ("inventory", "/combos"),
        ("inventory", "/barcodes"),
        ("sales", "/sales"),
        ("purchases", "/purchases"),
        ("f-commerce", "/f-commerce"),
        ("transactions", "/transactions"),
        ("accounts", "/accounts"),
        ("payments", "/payments"),
        ("expenses", "/expenses"),
        ("other-income", "/income"),
        ("accounting", "/accounting"),
        ("services", "/services"),
        ("bookings", "/booking"),
        ("agent-banking", "/agent"),
        ("recurring-billing", "/recurring"),
        ("reports", "/reports"),
        ("staff-payroll", "/hr"),
        ("team", "/settings/team"),
        ("import-data", "/import"),
        ("business-tools", "/tools"),
        ("business-tools", "/reminders"),
        ("capital-assets", "/capital-assets"),
        ("profit-target", "/profit-plan"),
        ("affiliate", "/affiliate"),
        ("marketing", "/notifications"),
        ("sms-credits", "/settings/sms"),
        ("settings", "/settings"),
        ("learn", "/learn"),
    ];

    /// <summary>
    /// Slugs shared by several routes, such as inventory, collapse into one entry; getting-started
    /// has no route but is still a valid playlist.
    /// </summary>
    private static readonly HashSet<string> Playlists = [.. Sections.Select(s => s.Slug), "getting-started"];

    // Bookmarks (and shipped studio links) from the first playlist generation.
    private static readonly Dictionary<string, string> LegacyPlaylists = new()
    {
        ["pos-and-sales"] = "sales",
        ["customers-and-dues"] = "parties",
        ["stock-and-purchases"] = "inventory",
        ["accounts-and-reports"] = "reports",
        ["team-and-hr"] = "staff-payroll",
        ["online-and-marketing"] = "marketing",
        ["settings-and-tools"] = "settings",
        ["by-business-type"] = "getting-started",
    };

    /// <summary>A video's playlist and its studio link are the same key now; this maps a bookmark made
    /// before that, or an entry still on the first playlists, onto where it lives today - preferring
    /// the page it was made from, which reclassifies only the few that crossed a section.</summary>
    internal static string ResolvePlaylist(string slug, string? pageTags)
    {
        // Current slugs pass through unchanged, even unknown ones; Apply rejects those against
        // Playlists.
        if (!LegacyPlaylists.TryGetValue(slug, out var legacy))
        {
            return slug;
        }
        // Split with a count of 2 stops at the first comma, so "/products/new,/sales" yields
        // "/products/new".
        var first = pageTags?.Split(',', 2)[0];
        if (string.IsNullOrEmpty(first))
        {
            return legacy;
        }
        // A route matches exactly or as a path prefix at a slash, and the longest wins:
        // "/settings/team/x" matches "/settings" and "/settings/team" and resolves to "team". With
        // no match, FirstOrDefault gives a default tuple whose Slug is null, so "pos-and-sales"
        // tagged "/unknown" falls back to "sales".
        return Sections
            .Where(s => first == s.Route || first.StartsWith(s.Route + "/", StringComparison.Ordinal))
            .OrderByDescending(s => s.Route.Length)
            .FirstOrDefault().Slug ?? legacy;
    }
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Lookups ignore case, so "VIDEO/MP4" is accepted; the extensions double as the allowed
    /// endings in IsIssuedKey.
    /// </summary>
    private static readonly Dictionary<string, string> VideoTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["video/mp4"] = ".mp4",
        ["video/webm"] = ".webm",
    };

    private static readonly Dictionary<string, string> PosterTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpeg"] = ".jpg",
        ["image/png"] = ".png",
        ["image/webp"] = ".webp",
    };

    private readonly AppDbContext _db;
    private readonly ICacheService _cache;
    private readonly IObjectStorage _storage;
    private readonly ILogger<TutorialVideoService> _log;

    public TutorialVideoService(
        AppDbContext db,
        ICacheService cache,
        IObjectStorage storage,
        ILogger<TutorialVideoService> log)
    {
        _db = db;
        _cache = cache;
        _storage = storage;
        _log = log;
    }

    /// <summary>
    /// Map runs inside the cache factory, so cached entries already carry public URLs; order is
    /// playlist, then sort order, then publish date.
    /// </summary>
    public Task<IReadOnlyList<TutorialVideoDto>> ListPublishedAsync(CancellationToken ct)
    {
        return _cache.GetOrSetAsync<IReadOnlyList<TutorialVideoDto>>(
            CacheKey,
            CacheTtl,
            async c => (await _db.TutorialVideos.AsNoTracking()
                .Where(v => v.IsPublished)
                .OrderBy(v => v.PlaylistSlug).ThenBy(v => v.SortOrder).ThenBy(v => v.PublishedOn)
                .ToListAsync(c))
                .Select(Map)
                .ToList(),
            ct);
    }

    /// <summary>
    /// Skips the cache and includes unpublished entries, so it reflects a write immediately.
    /// </summary>
    public async Task<IReadOnlyList<TutorialVideoDto>> ListAllAsync(CancellationToken ct)
    {
        return (await _db.TutorialVideos.AsNoTracking()
                .OrderBy(v => v.PlaylistSlug).ThenBy(v => v.SortOrder).ThenBy(v => v.PublishedOn)
                .ToListAsync(ct))
            .Select(Map)
            .ToList();
    }

    public Result<TutorialUploadTicket> CreateUploadTicket(TutorialUploadRequest input)
    {
        // Ordinal comparison, so "Video" or "POSTER" is rejected.
        var video = string.Equals(input.Kind, "video", StringComparison.Ordinal);
        if (!video && !string.Equals(input.Kind, "poster", StringComparison.Ordinal))
        {
            return Error.Validation("Choose a video or a poster image.");
        }
        var types = video ? VideoTypes : PosterTypes;
        // A null content type becomes "", which no key matches, giving the validation error.
        if (!types.TryGetValue(input.ContentType ?? "", out var extension))
        {
            return Error.Validation(video ? "Upload an MP4 or WebM video." : "Upload a JPG, PNG or WebP image.");
        }
        // Zero and negative sizes fail, as does anything above the cap for the chosen kind.
        if (input.SizeBytes < 1 || input.SizeBytes > (video ? MaxVideoBytes : MaxPosterBytes))
        {
            return Error.Validation(video ? "A video can be up to 2 GB." : "A poster can be up to 5 MB.");
        }
        // Only a storage implementation that can presign direct uploads can issue tickets.
        if (_storage is not IDirectUploadSigner signer)
        {
            return Error.Validation("Video uploads need cloud (R2) storage.");
        }
        // GUID "N" format is 32 lowercase hex digits, giving e.g. "academy/posters/<32 hex>.png",
        // the exact shape IssuedName accepts later.
        var key = $"{(video ? VideoPrefix : PosterPrefix)}{Guid.CreateVersion7():N}{extension}";
        // Lowercased once so that the signed link and the returned ticket carry the same value;
        // the link is valid for three hours.
        var contentType = input.ContentType!.ToLowerInvariant();
        return Result.Success(new TutorialUploadTicket(key, signer.PresignPut(key, contentType, TimeSpan.FromHours(3)), contentType));
    }

    public async Task<Result<TutorialVideoDto>> CreateAsync(UpsertTutorialVideoInput input, CancellationToken ct)
    {
        var video = new TutorialVideo();
        // On a validation error the new entity is never added, so nothing is saved.
        if (Apply(video, input) is { } bad)
        {
            return bad;
        }
        // Duplicates are checked only for YouTube entries and only within one playlist; the same
        // id may appear in another playlist, and uploaded videos skip this check.
        if (video.YoutubeId is not null
            && await _db.TutorialVideos.AnyAsync(v => v.YoutubeId == video.YoutubeId && v.PlaylistSlug == video.PlaylistSlug, ct))
        {
            return Error.Conflict("This video is already in that playlist.");
        }
        _db.TutorialVideos.Add(video);
        await _db.SaveChangesAsync(ct);
        await _cache.RemoveAsync(CacheKey, ct);
        return Result.Success(Map(video));
    }

    public async Task<Result<TutorialVideoDto>> UpdateAsync(Guid id, UpsertTutorialVideoInput input, CancellationToken ct)
    {
        var video = await _db.TutorialVideos.FirstOrDefaultAsync(v => v.Id == id, ct);
        if (video is null)
        {
            return Error.NotFound("Video not found.");
        }
        // Captured before Apply overwrites the keys, so replaced files can be found after the
        // save.
        var before = new[] { video.VideoKey, video.PosterKey };
        // Returns before SaveChangesAsync, so no change reaches the database.
        if (Apply(video, input) is { } bad)
        {
            return bad;
        }
        await _db.SaveChangesAsync(ct);
        await _cache.RemoveAsync(CacheKey, ct);
        // Files replaced by the editor - best effort, an orphan costs pennies, a failed save must not.
        await DeleteFilesAsync(before.Where(k => k is not null && k != video.VideoKey && k != video.PosterKey), ct);
        return Result.Success(Map(video));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        // The row is removed and saved before its files are deleted, so a storage failure leaves
        // only orphaned files, never a row pointing at missing ones.
        var video = await _db.TutorialVideos.FirstOrDefaultAsync(v => v.Id == id, ct);
        if (video is null)
        {
            return Result.Failure(Error.NotFound("Video not found."));
        }
        _db.TutorialVideos.Remove(video);
        await _db.SaveChangesAsync(ct);
        await _cache.RemoveAsync(CacheKey, ct);
        await DeleteFilesAsync([video.VideoKey, video.PosterKey], ct);
        return Result.Success();
    }

    private async Task DeleteFilesAsync(IEnumerable<string?> keys, CancellationToken ct)
    {
        // OfType drops null keys; with none left the storage call is skipped entirely.
        var list = keys.OfType<string>().ToList();
        if (list.Count == 0)
        {
            return;
        }
        try
        {
            await _storage.DeleteAsync(list, ct);
        }
        catch (Exception ex)
        {
            // Swallowed after logging, so the already-saved update or delete still reports
            // success.
            _log.LogWarning(ex, "Could not delete {Count} replaced tutorial file(s).", list.Count);
        }
    }

    /// <summary>Validates into the entity; returns the first problem, or null on success.</summary>
    private static Error? Apply(TutorialVideo v, UpsertTutorialVideoInput input)
    {
        // A bookmark must land in a real playlist, never on an empty public page.
        var playlist = ResolvePlaylist((input.PlaylistSlug?.Trim()) ?? "", NormalizePageTags(input.PageTags));
        // A blank slug resolves to "" and fails here, as does any unknown slug.
        if (!Playlists.Contains(playlist))
        {
            return Error.Validation("Choose one of the playlists.");
        }
        // Blank keys become null; a non-null video key marks an uploaded video rather than a
        // YouTube one.
        var key = string.IsNullOrWhiteSpace(input.VideoKey) ? null : input.VideoKey.Trim();
        var poster = string.IsNullOrWhiteSpace(input.PosterKey) ? null : input.PosterKey.Trim();
        string? youtubeId = null;
        if (key is null)
        {
            // No upload: a YouTube video, whose id is pasted from the link it already has.
            youtubeId = ParseYoutubeId(input.YoutubeIdOrUrl);
            if (youtubeId is null)
            {
                return Error.Validation("Paste a YouTube link or an 11-character video id, or upload a video.");
            }
            // A YouTube entry never keeps a poster key, so the poster check below only ever
            // applies to uploads.
            poster = null;
        }
        else if (!IsIssuedKey(key, VideoPrefix, VideoTypes.Values))
        {
            return Error.Validation("Upload the video again.");
        }
        // The poster must also be an issued poster key; a video key pasted here fails because of
        // its prefix.
        if (poster is not null && !IsIssuedKey(poster, PosterPrefix, PosterTypes.Values))
        {
            return Error.Validation("Upload the poster again.");
        }
        if (string.IsNullOrWhiteSpace(input.TitleBn))
        {
            return Error.Validation("A Bangla title is required.");
        }
        // Accepts 1 to 21600 seconds, i.e. up to six hours.
        if (input.DurationSeconds is < 1 or > 21600)
        {
            return Error.Validation("Enter the video length.");
        }

        v.PlaylistSlug = playlist;
        v.YoutubeId = youtubeId;
        v.VideoKey = key;
        v.PosterKey = poster;
        // TitleBn was checked as non-blank above, so Clip cannot return null here.
        v.TitleBn = Clip(input.TitleBn, 200)!;
        v.TitleEn = Clip(input.TitleEn, 200);
        v.SummaryBn = Clip(input.SummaryBn, 500);
        v.SummaryEn = Clip(input.SummaryEn, 500);
        v.DurationSeconds = input.DurationSeconds;
        v.PublishedOn = input.PublishedOn;
        v.LessonKey = Clip(input.LessonKey, 80);
        // Stored in the same normalized form that ResolvePlaylist used above.
        v.PageTags = NormalizePageTags(input.PageTags);
        v.SortOrder = input.SortOrder;
        v.IsPublished = input.IsPublished;
        v.ShowOnGettingStarted = input.ShowOnGettingStarted;
        v.GettingStartedOrder = input.GettingStartedOrder;
        if (!TutorialVideoPromo.IsKnown(input.PromoPlacement))
        {
            return Error.Validation("Unknown promo placement.");
        }
        v.IsStorefrontPromo = input.IsStorefrontPromo;
        v.PromoPlacement = input.PromoPlacement;
        v.PromoAutoplay = input.PromoAutoplay;
        return null;
    }

    /// <summary>Lowercase, allowed-character-only, capped.</summary>
    public static string? NormalizePageTags(string? raw)
    {
        // Null, empty or whitespace input stores no tags.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Tags are lowercased, trailing slashes removed, then filtered and deduplicated before the
        // cap of 12. " /Sales/ ,/sales,x,/a b" yields "/sales": both sales entries normalize to
        // one, "x" lacks the leading slash and "/a b" has a space. A bare "/" trims to "" and
        // fails the length check.
        var routes = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.ToLowerInvariant().TrimEnd('/'))
            .Where(t => t.Length is > 1 and <= 60 && t[0] == '/' && t.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '/' or '_'))
            .Distinct()
            .Take(MaxPageTags)
            .ToList();
        // If every tag was dropped, the result is null, never an empty string.
        return routes.Count == 0 ? null : string.Join(',', routes);
    }

    internal static string? ParseYoutubeId(string? value)
    {
        var raw = value?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }
        // An 11-character id made of letters, digits, '_' or '-' is accepted as it is.
        if (BareId().IsMatch(raw))
        {
            return raw;
        }
        var match = FromUrl().Match(raw);
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex(@"^[A-Za-z0-9_-]{11}$")]
    private static partial Regex BareId();

    [GeneratedRegex(@"(?:youtube\.com/(?:watch\?(?:.*&)?v=|shorts/|embed/|live/)|youtu\.be/)([A-Za-z0-9_-]{11})")]
    private static partial Regex FromUrl();

    private static string? Clip(string? value, int max)
    {
        // Blank input becomes null; longer input is cut to max characters, so a 250-character
        // title keeps its first 200.
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }
        return trimmed.Length > max ? trimmed[..max] : trimmed;
    }

    private static bool IsIssuedKey(string key, string prefix, IEnumerable<string> extensions)
    {
        // All three checks are needed: IssuedName alone allows every extension, so
        // "academy/posters/<32 hex>.mp4" passes it but fails here because .mp4 is not a poster
        // extension.
        return key.StartsWith(prefix, StringComparison.Ordinal)
            && IssuedName().IsMatch(key[prefix.Length..])
            && extensions.Any(e => key.EndsWith(e, StringComparison.Ordinal));
    }

    /// <summary>
    /// Lowercase hex only, matching the "N" GUID format used when keys are issued.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{32}\.(mp4|webm|jpg|png|webp)$")]
    private static partial Regex IssuedName();

    /// <summary>
    /// The playlist is resolved again on read, so rows still stored under a first-generation slug
    /// appear under the current one; YouTube entries get null file URLs.
    /// </summary>
    private TutorialVideoDto Map(TutorialVideo v)
    {
        return new TutorialVideoDto(
            v.Id,
            ResolvePlaylist(v.PlaylistSlug, v.PageTags),
            v.YoutubeId,
            v.TitleBn,
            v.TitleEn,
            v.SummaryBn,
            v.SummaryEn,
            v.DurationSeconds,
            v.PublishedOn,
            v.LessonKey,
            v.SortOrder,
            v.IsPublished,
            v.IsStorefrontPromo,
            v.PromoPlacement,
            v.PromoAutoplay,
            v.VideoKey is null ? null : _storage.PublicUrl(v.VideoKey),
            v.PosterKey is null ? null : _storage.PublicUrl(v.PosterKey),
            v.VideoKey,
            v.PosterKey,
            v.PageTags,
            v.ShowOnGettingStarted,
            v.GettingStartedOrder);
    }
}
