/*
 * Keeps the customer reviews shown on the public site and edited by staff. The published list is
 * built once, cached for ten minutes under one key, and shared by all readers; the full list used
 * for editing is always read fresh. Create and update first run Problem on the input and stop with
 * a validation error if it finds one, then Apply copies the trimmed fields onto the row. Every
 * successful save or delete then clears the cached list, so the next public read rebuilds it.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class CustomerReviewService : ICustomerReviewService
{
    /// <summary>
    /// One key is shared by the cached read and every write, so changing it in one place alone
    /// would leave stale public lists.
    /// </summary>
    private const string CacheKey = "public:customer-reviews";
    private const string ImageFolder = "platform/reviews/";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    public static readonly string[] Sources = ["facebook", "google", "whatsapp", "other"];

    private readonly AppDbContext _db;
    private readonly ICacheService _cache;
    private readonly string? _mediaBase;

    public CustomerReviewService(AppDbContext db, ICacheService cache, IConfiguration config)
    {
        _db = db;
        _cache = cache;
        // May be null when the setting is absent; Problem then falls back to the reviews-folder
        // path check instead of a base prefix.
        _mediaBase = config["Storage:PublicUrl"];
    }

    /// <summary>
    /// Only rows that are both published and permitted are listed, even though Problem already
    /// forbids publishing without permission.
    /// </summary>
    public Task<IReadOnlyList<CustomerReviewDto>> ListPublishedAsync(CancellationToken ct) =>
        _cache.GetOrSetAsync<IReadOnlyList<CustomerReviewDto>>(CacheKey, CacheTtl, async c =>
            (await Ordered(_db.CustomerReviews.AsNoTracking()
                .Where(r => r.IsPublished && r.HasPermission)).ToListAsync(c))
            .Select(Map).ToList(), ct);

    /// <summary>Unpublished rows included — so the edit screen shows what's waiting.</summary>
    public async Task<IReadOnlyList<CustomerReviewDto>> ListAllAsync(CancellationToken ct) =>
        (await Ordered(_db.CustomerReviews.AsNoTracking()).ToListAsync(ct)).Select(Map).ToList();

    public async Task<Result<CustomerReviewDto>> CreateAsync(UpsertCustomerReviewInput input, CancellationToken ct)
    {
        // Checked before any database work, so invalid input never loads or saves a row.
        var problem = Problem(input, _mediaBase);
        if (problem is not null) return Error.Validation(problem);

        var row = new CustomerReview();
        Apply(row, input);
        _db.CustomerReviews.Add(row);
        await _db.SaveChangesAsync(ct);

        // Cleared only after the save succeeds; if the save throws, the cached list is left as it
        // was.
        await _cache.RemoveAsync(CacheKey, ct);
        return Result.Success(Map(row));
    }

    public async Task<Result<CustomerReviewDto>> UpdateAsync(Guid id, UpsertCustomerReviewInput input, CancellationToken ct)
    {
        var problem = Problem(input, _mediaBase);
        if (problem is not null) return Error.Validation(problem);

        var row = await _db.CustomerReviews.FirstOrDefaultAsync(r => r.Id == id, ct);
        // Validation runs before this lookup, so a bad input for a missing id reports the
        // validation error, not NotFound.
        if (row is null) return Error.NotFound("Review not found.");
        Apply(row, input);
        await _db.SaveChangesAsync(ct);

        await _cache.RemoveAsync(CacheKey, ct);
        return Result.Success(Map(row));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var row = await _db.CustomerReviews.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (row is null) return Result.Failure(Error.NotFound("Review not found."));
        _db.CustomerReviews.Remove(row);
        await _db.SaveChangesAsync(ct);

        await _cache.RemoveAsync(CacheKey, ct);
        return Result.Success();
    }

    /// <summary>A screenshot is never pasted as a link: it must be one uploaded to our own
    /// media. With a <c>mediaBase</c> (the storage's public URL) the picture must live under
    /// it; without one, it must be in the reviews folder on https or a site-relative path.</summary>
    public static string? Problem(UpsertCustomerReviewInput input, string? mediaBase = null)
    {
        // Array membership uses ordinal string equality, so "Google" is refused while "google"
        // passes.
        if (!Sources.Contains(input.Source))
            return "Choose where the review was left.";
        if (string.IsNullOrWhiteSpace(input.CustomerName) || input.CustomerName.Trim().Length > 120)
            return "Enter the customer's name (up to 120 characters).";
        if (input.ShopName?.Trim().Length > 160)
            return "The shop name can be up to 160 characters.";
        if (string.IsNullOrWhiteSpace(input.Quote) || input.Quote.Trim().Length > 1500)
            return "Type the customer's words (up to 1500 characters).";
        if (input.Rating is < 1 or > 5)
            return "Stars must be from 1 to 5.";
        if (input.IsPublished && !input.HasPermission)
            return "Confirm the customer agreed before publishing.";
        if (!string.IsNullOrWhiteSpace(input.ImageUrl))
        {
            // With a base, a trailing slash is trimmed first, so a base written with or without it
            // gives the same required prefix. Without one, "/platform/reviews/a.png" passes, but a
            // path starting with "//" is refused because it names another host.
            var inOurMedia = string.IsNullOrWhiteSpace(mediaBase)
                ? input.ImageUrl.Contains(ImageFolder, StringComparison.Ordinal)
                  && (input.ImageUrl.StartsWith("https://", StringComparison.Ordinal)
                      || (input.ImageUrl.StartsWith('/') && !input.ImageUrl.StartsWith("//", StringComparison.Ordinal)))
                : input.ImageUrl.StartsWith(mediaBase.TrimEnd('/') + "/platform/reviews/", StringComparison.Ordinal);
            if (input.ImageUrl.Length > 500 || !inOurMedia)
                return "Upload the screenshot here instead of pasting a link.";
            // "is not > 0" also catches null, so a missing width fails just as a zero one does.
            if (input.ImageWidth is not > 0 || input.ImageHeight is not > 0)
                return "The screenshot's size is missing. Upload it again.";
        }
        if (!string.IsNullOrWhiteSpace(input.SourceUrl))
        {
            // The length limit applies to the untrimmed text, while the parse and https check use
            // the trimmed one.
            if (input.SourceUrl.Length > 500
                || !Uri.TryCreate(input.SourceUrl.Trim(), UriKind.Absolute, out var u)
                || u.Scheme != Uri.UriSchemeHttps)
                return "The link to the original must start with https://";
        }
        return null;
    }

    /// <summary>
    /// Lowest SortOrder comes first, then the newest review date; Id breaks remaining ties so the
    /// order stays the same from one read to the next.
    /// </summary>
    private static IOrderedQueryable<CustomerReview> Ordered(IQueryable<CustomerReview> rows) =>
        rows.OrderBy(r => r.SortOrder).ThenByDescending(r => r.ReviewedOn).ThenBy(r => r.Id);

    private static void Apply(CustomerReview row, UpsertCustomerReviewInput input)
    {
        // The size belongs to the screenshot: a row without a picture keeps no width or height.
        bool hasImage = !string.IsNullOrWhiteSpace(input.ImageUrl);
        row.Source = input.Source;
        row.CustomerName = input.CustomerName.Trim();
        // A blank shop name is stored as null rather than as an empty string.
        row.ShopName = string.IsNullOrWhiteSpace(input.ShopName) ? null : input.ShopName.Trim();
        row.Quote = input.Quote.Trim();
        row.Rating = input.Rating;
        // The image URL is stored exactly as given, untrimmed, because Problem checked its prefix
        // on that same text.
        row.ImageUrl = hasImage ? input.ImageUrl : null;
        row.ImageWidth = hasImage ? input.ImageWidth : null;
        row.ImageHeight = hasImage ? input.ImageHeight : null;
        row.SourceUrl = string.IsNullOrWhiteSpace(input.SourceUrl) ? null : input.SourceUrl.Trim();
        row.ReviewedOn = input.ReviewedOn;
        row.SortOrder = input.SortOrder;
        row.HasPermission = input.HasPermission;
        row.IsPublished = input.IsPublished;
    }

    /// <summary>
    /// Copies every stored field, including the permission and published flags, so the DTO serves
    /// both the public and the edit lists.
    /// </summary>
    private static CustomerReviewDto Map(CustomerReview r) => new(
        r.Id, r.Source, r.CustomerName, r.ShopName, r.Quote, r.Rating, r.ImageUrl,
        r.ImageWidth, r.ImageHeight, r.SourceUrl, r.ReviewedOn,
        r.SortOrder, r.HasPermission, r.IsPublished);
}
