using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Transcript submission (owner) and its human review (platform admin).</summary>
public interface ISubscriptionPaymentService
{
    /// <summary>A zero-element result names a cause instead of swallowing it.</summary>
    Task<Result<SubscriptionPaymentDto>> SubmitAsync(Guid ownerUserId, SubmitPaymentInput input, CancellationToken ct);
    /// <summary>
    /// Only the owner's own submissions are listed.
    /// </summary>
    Task<IReadOnlyList<SubscriptionPaymentDto>> ListForOwnerAsync(Guid ownerUserId, CancellationToken ct);

    /// <summary>The review queue — everything still waiting, oldest first so nothing waits forever.</summary>
    Task<PagedResult<SubscriptionPaymentDto>> ListPendingAsync(PageRequest page, CancellationToken ct);

    /// <summary>The audit log — reviewed payments, the exact opposite of the queue. Optionally narrowed
    /// to one outcome; null means every outcome a human decided.</summary>
    Task<PagedResult<SubscriptionPaymentDto>> ListReviewedAsync(
        PaymentVerificationStatus? status, PageRequest page, CancellationToken ct);

    /// <summary>
    /// acceptAmount is an optional trailing flag that defaults to false; it lets the reviewer take
    /// the submitted amount as it stands.
    /// </summary>
    Task<Result<SubscriptionPaymentDto>> VerifyAsync(
        Guid paymentId, Guid reviewerUserId, CancellationToken ct, bool acceptAmount = false);
    /// <summary>
    /// The reason is optional and stored with the rejection.
    /// </summary>
    Task<Result<SubscriptionPaymentDto>> RejectAsync(Guid paymentId, Guid reviewerUserId, string? reason, CancellationToken ct);
}
