using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Marketing;

/// <summary>The marketing blog: posts authored in the admin app, read live by the
/// public customer site (SEO articles, product launches). Public reads return
/// only published posts; admin reads/writes are platform-admin only.</summary>
public interface IBlogService
{
    /// <summary>Published posts, newest first — for the public site's blog index.</summary>
    Task<IReadOnlyList<BlogPostSummaryDto>> ListPublishedAsync(CancellationToken ct);

    /// <summary>One published post by slug — the public article page. Null when
    /// missing or unpublished (so a draft can't leak by guessing its slug).</summary>
    Task<BlogPostDto?> GetPublishedAsync(string slug, CancellationToken ct);

    /// <summary>Every post (drafts + scheduled + published) — the admin list.</summary>
    Task<IReadOnlyList<BlogPostSummaryDto>> ListAllAsync(CancellationToken ct);

    /// <summary>One post by id, for the admin editor.</summary>
    Task<Result<BlogPostDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Create a post in Draft. Slug defaults from the title and is
    /// de-duplicated; a blank cover falls back to the platform mark.</summary>
    Task<Result<BlogPostDto>> CreateAsync(UpsertBlogPostInput input, CancellationToken ct);

    /// <summary>Edit a post. Re-slugs only when the caller supplies a new slug.</summary>
    Task<Result<BlogPostDto>> UpdateAsync(Guid id, UpsertBlogPostInput input, CancellationToken ct);

    /// <summary>Delete a post. Idempotent — missing is a no-op.</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
