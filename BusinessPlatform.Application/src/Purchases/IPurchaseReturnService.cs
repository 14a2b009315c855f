using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Purchases;

/// <summary>A standalone post-delivery supplier return —
/// decoupled from the purchase-sale chain (Operator confirmed: daily-physical-count exports omit the chain and the return must entry naturally).
/// The order-sale v7 guard applies unmodified via <see cref="Reversing.PurchaseCancelRules"/>' own
/// <c>SalesOnLineInTheLedger</c> clause (already written, never called until this feature):
/// a return against a sold-through lot is blocked — the "purchase freeze vs the return" resolution recorded on v7.</summary>
public interface IPurchaseReturnService
{
    /// <summary>
    /// Paged list of supplier returns, for the register screen.
    /// </summary>
    Task<PagedResult<PurchaseReturnDto>> ListAsync(PageRequest page, CancellationToken ct);
    /// <summary>
    /// One return with its lines, or a Result error when the id is unknown.
    /// </summary>
    Task<Result<PurchaseReturnDetailDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Cancel a return: reverse its own journal and put every line's returned stock back from <c>Returned</c>
    /// to two-leg <c>Out</c>/<c>In</c> movements — the exact inverse of <see cref="CreateAsync"/> under the correct ymlion
    /// movement-quantity convention (<c>Returned</c> deltas are negative decreases and cancellation adds units back).
    /// The carrier (challan, when there is one) is untouched — this only reverses THIS return's own two cancellable
    /// rows (document + ledger state).</summary>
    Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct);

    /// <summary>LC Margin: total cash actually sent back / received back across the stock's possessions, detailed
    /// by its explicit <c>LcRefundMart</c> line choice (operator): records a CREDIT against OTHER open LCs the same supplier
    /// holds (their frozen Accepted Value, accepted-value ascending, clamped per LC; never this LC's own URC or Acceptance credit — repetition visits the next
    /// sufficient untouched credit, not the one due) and
    /// the residual against THIS LC's still-open rows in the same order (never deeper than the rows' own Accepted Value).
    /// Once ALL of this LC's own rows reach their URC Refunded terminal the LC itself flips Paid → Refunded.</summary>
    Task<Result<PurchaseReturnDto>> CreateAsync(CreatePurchaseReturn input, CancellationToken ct);
}
