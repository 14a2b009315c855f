using System.Text.RegularExpressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The blog for visitors and the owner. Visitors read the published articles, in
/// both languages, from a cache. The owner creates, edits and deletes articles
/// through the management methods here.
/// </summary>
public sealed partial class BlogService : IBlogService
{
    public const string ListKey = "public:blog:list";
    private static string PostKey(string slug) => "public:blog:post:" + slug;

    // The public GET is cached for 10 minutes and every management write wipes the
    // list plus the post's cache — the public blog needs no realtime, but the owner's
    // publish must show quickly without waiting for the TTL.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    /// <summary>A written article is long text; bodies longer than this are refused.</summary>
    public const int MaxBodyLength = 60000;

    private readonly AppDbContext _db;
    private readonly ICacheService _cache;

    public BlogService(AppDbContext db, ICacheService cache)
    {
        _db = db;
        _cache = cache;
    }

    public Task<IReadOnlyList<BlogPostSummaryDto>> ListPublishedAsync(CancellationToken ct) =>
        _cache.GetOrSetAsync(ListKey, CacheTtl, c => Summaries(true, c), ct);

    public Task<IReadOnlyList<BlogPostSummaryDto>> ListAllAsync(CancellationToken ct) =>
        Summaries(false, ct);

    /// <summary>
    /// An unpublished or unknown link gives null — we read the BODY only for the chosen
    /// post, the `list` does not carry it.
    /// </summary>
    public async Task<BlogPostDto?> GetPublishedAsync(string slug, CancellationToken ct)
    {
        // Malformed links return before any cache or database access, so arbitrary input never
        // creates a cache key.
        if (!IsSlug(slug)) return null;
        return await _cache.GetOrSetAsync(PostKey(slug), CacheTtl, async c =>
        {
            var p = await _db.BlogPosts.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Slug == slug && x.IsPublished, c);
            return p is null ? null : Map(p);
        }, ct);
    }

    public async Task<Result<BlogPostDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var p = await _db.BlogPosts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return p is null ? Error.NotFound("Post not found.") : Result.Success(Map(p));
    }

    public async Task<Result<BlogPostDto>> CreateAsync(UpsertBlogPostInput input, CancellationToken ct)
    {
        var post = new BlogPost();
        var apply = Apply(post, input);
        if (apply is not null) return apply.Value;

        if (await _db.BlogPosts.AnyAsync(p => p.Slug == post.Slug, ct))
            return Error.Conflict("Another post already uses this link (slug).");

        _db.BlogPosts.Add(post);
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { return Error.Conflict("Another post already uses this link (slug)."); }

        // Invalidation runs only after a successful save, so a failed write never clears a cache
        // entry that is still correct.
        await InvalidateAsync([post.Slug], ct);
        return Result.Success(Map(post));
    }

    public async Task<Result<BlogPostDto>> UpdateAsync(Guid id, UpsertBlogPostInput input, CancellationToken ct)
    {
        var post = await _db.BlogPosts.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (post is null) return Error.NotFound("Post not found.");

        var oldSlug = post.Slug;
        // Apply checks every rule before assigning any field, so on a validation error the tracked
        // entity is left untouched and nothing stray is saved.
        var apply = Apply(post, input);
        if (apply is not null) return apply.Value;

        // The check runs only when the link changed, because an unchanged slug would match this
        // post's own row. A concurrent writer can still take the slug between this check and the
        // save, so the DbUpdateException below maps that to the same conflict.
        if (post.Slug != oldSlug && await _db.BlogPosts.AnyAsync(p => p.Slug == post.Slug && p.Id != id, ct))
            return Error.Conflict("Another post already uses this link (slug).");
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { return Error.Conflict("Another post already uses this link (slug)."); }

        // Both the old and the new link are wiped. Otherwise the old URL would keep serving the
        // cached published article for up to 10 minutes after a rename or unpublish. Distinct in
        // InvalidateAsync drops the duplicate when the slug is unchanged.
        await InvalidateAsync([oldSlug, post.Slug], ct);
        return Result.Success(Map(post));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var post = await _db.BlogPosts.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (post is null) return Result.Failure(Error.NotFound("Post not found."));

        _db.BlogPosts.Remove(post);
        // No conflict is caught here. A failed delete throws, and the cache is left as it was.
        await _db.SaveChangesAsync(ct);
        await InvalidateAsync([post.Slug], ct);
        return Result.Success();
    }

    private async Task InvalidateAsync(IEnumerable<string> slugs, CancellationToken ct)
    {
        // The list is always wiped, since any write can change titles, order or published state in
        // it.
        await _cache.RemoveAsync(ListKey, ct);
        foreach (var slug in slugs.Distinct())
            await _cache.RemoveAsync(PostKey(slug), ct);
    }

    /// <summary>One single summary for the public list and the management preview.</summary>
    private async Task<IReadOnlyList<BlogPostSummaryDto>> Summaries(bool publishedOnly, CancellationToken ct)
    {
        var q = _db.BlogPosts.AsNoTracking();
        if (publishedOnly) q = q.Where(p => p.IsPublished);
        // newest on top; on the same day the most recently created first.
        var rows = await q.OrderByDescending(p => p.PublishedOn).ThenByDescending(p => p.CreatedAtUtc)
            .Select(p => new
            {
                p.Id,
                p.Slug,
                p.Category,
                p.TitleBn,
                p.TitleEn,
                p.ExcerptBn,
                p.ExcerptEn,
                p.CoverUrl,
                p.CoverAltBn,
                p.CoverAltEn,
                p.Tags,
                p.AuthorName,
                p.PublishedOn,
                p.UpdatedAtUtc,
                p.IsPublished,
                p.IsFeatured,
                LenBn = p.BodyBn.Length,
                LenEn = p.BodyEn.Length,
            })
            .ToListAsync(ct);
        return rows.Select(p => new BlogPostSummaryDto(
            p.Id, p.Slug, p.Category, p.TitleBn, p.TitleEn, p.ExcerptBn, p.ExcerptEn,
            p.CoverUrl, p.CoverAltBn, p.CoverAltEn, p.Tags,
            p.AuthorName, p.PublishedOn, p.UpdatedAtUtc, p.IsPublished, p.IsFeatured,
            MinutesFromLength(p.LenBn, bangla: true), MinutesFromLength(p.LenEn, bangla: false))).ToList();
    }

    // ---------------- validation and mapping ----------------

    /// <summary>
    /// Checks the input and copies it onto the post; returns the first validation
    /// error, or null when the post was filled in.
    /// </summary>
    internal static Error? Apply(BlogPost p, UpsertBlogPostInput input)
    {
        // The slug is trimmed and lower-cased before the check, so " POS-Guide " is stored as
        // "pos-guide".
        var slug = input.Slug?.Trim().ToLowerInvariant() ?? "";
        if (!IsSlug(slug))
            return Error.Validation("Use a link of lower-case English words joined by hyphens, e.g. pos-buying-guide.");
        if (!BlogCategories.All.Contains(input.Category))
            return Error.Validation("Choose one of the categories.");
        if (string.IsNullOrWhiteSpace(input.TitleBn) || string.IsNullOrWhiteSpace(input.TitleEn))
            return Error.Validation("Write the title in Bangla and English.");
        if (string.IsNullOrWhiteSpace(input.ExcerptBn) || string.IsNullOrWhiteSpace(input.ExcerptEn))
            return Error.Validation("Write the short summary in Bangla and English.");
        if (string.IsNullOrWhiteSpace(input.BodyBn) || string.IsNullOrWhiteSpace(input.BodyEn))
            return Error.Validation("Write the article in Bangla and English.");
        // The limit applies to the untrimmed text, so surrounding whitespace counts toward the
        // 60,000.
        if (input.BodyBn.Length > MaxBodyLength || input.BodyEn.Length > MaxBodyLength)
            return Error.Validation("The article is too long (60,000 characters per language at most).");

        // A blank cover becomes null, meaning no cover, rather than an invalid link.
        var cover = string.IsNullOrWhiteSpace(input.CoverUrl) ? null : input.CoverUrl.Trim();
        if (cover is not null && !IsImageUrl(cover))
            return Error.Validation("The cover must be an https link or a /blog/ path.");

        p.Slug = slug;
        p.Category = input.Category;
        p.TitleBn = Clip(input.TitleBn, 200);
        p.TitleEn = Clip(input.TitleEn, 200);
        p.ExcerptBn = Clip(input.ExcerptBn, 320);
        p.ExcerptEn = Clip(input.ExcerptEn, 320);
        p.BodyBn = input.BodyBn.Trim();
        p.BodyEn = input.BodyEn.Trim();
        p.CoverUrl = cover;
        p.CoverAltBn = Clip(input.CoverAltBn, 200);
        p.CoverAltEn = Clip(input.CoverAltEn, 200);
        p.Tags = NormalizeTags(input.Tags);
        // Clip turns a blank name into null, so whitespace-only input also gets the default
        // author.
        p.AuthorName = Clip(input.AuthorName, 100) ?? "Cytanex Team";
        p.PublishedOn = input.PublishedOn;
        p.IsPublished = input.IsPublished;
        p.IsFeatured = input.IsFeatured;
        return null;
    }

    /// <summary>
    /// The post's link: lower-case English words and digits joined by single hyphens
    /// ("pos-buying-guide"), 3 to 120 characters.
    /// </summary>
    internal static bool IsSlug(string? s) =>
        s is { Length: > 2 and <= 120 } && SlugPattern().IsMatch(s);

    /// <summary>
    /// The cover is either an https link or a path on our own site (a single leading '/');
    /// whitespace and backslashes are rejected.
    /// </summary>
    internal static bool IsImageUrl(string url)
    {
        if (url.Length > 500) return false;
        return (url.StartsWith("https://", StringComparison.Ordinal)
                || (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal)))
               && !url.Any(c => char.IsWhiteSpace(c) || c == '\\');
    }

    internal static string? NormalizeTags(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Tags longer than 40 characters are dropped rather than shortened. Duplicates are
        // compared case-insensitively, and the first spelling is kept.
        var tags = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => t.Length is > 0 and <= 40)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();
        // Ten 40-character tags joined with ", " make 418 characters, so the 400 clip can cut the
        // last tag in half.
        return tags.Count == 0 ? null : Clip(string.Join(", ", tags), 400);
    }

    /// <summary>
    /// Our own guesswork "how much of their time will a reader want" — at normal reading
    /// speed, at least 1 minute. Bangla about 800 characters a minute, English about 1,000.
    /// </summary>
    internal static int MinutesFromLength(int length, bool bangla) =>
        Math.Max(1, (int)Math.Round(length / (bangla ? 800.0 : 1000.0), MidpointRounding.AwayFromZero));

    private static string? Clip(string? value, int max)
    {
        var trimmed = value?.Trim();
        // Whitespace-only input returns null, not an empty string, so the optional fields store
        // null.
        if (string.IsNullOrEmpty(trimmed)) return null;
        return trimmed.Length > max ? trimmed.Substring(0, max) : trimmed;
    }

    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$")]
    private static partial Regex SlugPattern();

    /// <summary>
    /// The full post, both bodies included, with the reading time per language.
    /// </summary>
    private static BlogPostDto Map(BlogPost p) => new(
        p.Id, p.Slug, p.Category, p.TitleBn, p.TitleEn, p.ExcerptBn, p.ExcerptEn, p.BodyBn, p.BodyEn,
        p.CoverUrl, p.CoverAltBn, p.CoverAltEn, p.Tags, p.AuthorName, p.PublishedOn, p.UpdatedAtUtc,
        p.IsPublished, p.IsFeatured,
        MinutesFromLength(p.BodyBn.Length, bangla: true), MinutesFromLength(p.BodyEn.Length, bangla: false));
}
