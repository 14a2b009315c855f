using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// SMS credit-pack purchase through the submit-directions/admin-verify
/// model: an account submits its bKash/Nagad transaction id against a pack
/// priced by the current rate; an operator verifies the transaction and
/// only that transition grants credits.
/// </summary>
public interface ISmsTopUpService
{
    /// <summary>Price a pack of <paramref name="credits"/> before submitting.</summary>
    Task<SmsTopUpQuoteDto> QuoteAsync(Guid userId, int credits, CancellationToken ct);

    /// <summary>Record a pack order from bKash/Nagad directions with the
    /// account's transaction id.</summary>
    Task<Result<SmsTopUpOrderDto>> SubmitAsync(Guid userId, SubmitSmsTopUp input, CancellationToken ct);

    /// <summary>Orders newest-first; <paramref name="status"/> null means
    /// every order regardless of outcome.</summary>
    Task<PagedResult<SmsTopUpOrderDto>> ListForReviewAsync(
        PaymentVerificationStatus? status, PageRequest page, CancellationToken ct);

    /// <summary>
    /// The only transition that grants credits; the reviewer id is recorded on the order.
    /// </summary>
    Task<Result<SmsTopUpOrderDto>> VerifyAsync(Guid id, Guid reviewerUserId, CancellationToken ct);
    /// <summary>
    /// Refuses the order without granting anything; the reason may be null.
    /// </summary>
    Task<Result<SmsTopUpOrderDto>> RejectAsync(Guid id, Guid reviewerUserId, string? reason, CancellationToken ct);

    /// <summary>An account's own existing pack orders, so a reopened top-up
    /// page can show them.</summary>
    Task<IReadOnlyList<SmsTopUpOrderDto>> ListMineAsync(Guid userId, CancellationToken ct);

    /// <summary>Operator manual activation. Records
    /// <paramref name="operatorUserId"/> as the reviewer.</summary>
    Task<Result<SmsTopUpOrderDto>> ActivateManualAsync(ActivateSmsTopUp input,
        Guid operatorUserId, CancellationToken ct);
}
