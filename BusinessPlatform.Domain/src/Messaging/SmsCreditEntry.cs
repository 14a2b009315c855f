using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>Append-only credit ledger row (2.8.2.83). BalanceAfter mirrors
/// whatever pool (Included vs Purchased per SmsCreditGroup) the Kind drew from
/// — control-plane scope, see SmsWallet's doc comment.</summary>
public class SmsCreditEntry : AuditableEntity
{
    /// <summary>
    /// Owner of the wallet the entry belongs to.
    /// </summary>
    public Guid OwnerUserId { get; set; }

    /// <summary>
    /// Why the balance moved, such as a grant, a deduction or a refund.
    /// </summary>
    public SmsCreditKind Kind { get; set; }

    /// <summary>Signed: positive for Grant*/Experience, negative for a
    /// deduction.</summary>
    public int Credits { get; set; }

    /// <summary>
    /// Balance of the pool the entry drew from, just after it.
    /// </summary>
    public int BalanceAfter { get; set; }

    /// <summary>SmsTopUpOrder.Id for a top-up-derived grant, or the batch's
    /// CorrelationId for a Deduct/Refund debit — what makes a whole batch
    /// traceable back to every credit entry it touched, in either direction.</summary>
    public Guid? ReferenceId { get; set; }

    /// <summary>
    /// Free-text note for the ledger line.
    /// </summary>
    public string? Note { get; set; }
}
