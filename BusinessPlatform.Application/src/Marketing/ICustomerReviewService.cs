using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Marketing;

/// <summary>Customer testimonials: written in admin, read on the customer site.</summary>
public interface ICustomerReviewService
{
    /// <summary>Active reviews, manual order first — for the public site.</summary>
    Task<IReadOnlyList<CustomerReviewDto>> ListPublishedAsync(CancellationToken ct);

    /// <summary>All reviews, inactive included — the admin management list.</summary>
    Task<IReadOnlyList<CustomerReviewDto>> ListAllAsync(CancellationToken ct);

    /// <summary>
    /// Create and update share one input shape; failures come back as a Result rather than a throw.
    /// </summary>
    Task<Result<CustomerReviewDto>> CreateAsync(UpsertCustomerReviewInput input, CancellationToken ct);
    /// <summary>
    /// The id picks the review to overwrite with the input's fields.
    /// </summary>
    Task<Result<CustomerReviewDto>> UpdateAsync(Guid id, UpsertCustomerReviewInput input, CancellationToken ct);

    /// <summary>Idempotent: deleting a missing review is a no-op.</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
