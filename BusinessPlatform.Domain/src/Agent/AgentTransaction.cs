/*
 * One agent transaction record: its kind, its date, the float and cash accounts involved, the
 * amount with its fee fields, and optional party, customer and discount details.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Agent;
public class AgentTransaction : TenantEntity
{
    public string Number { get; set; } = default!;
    public AgentTxnKind Kind { get; set; }
    public DateOnly Date { get; set; }
    public Guid FloatAccountId { get; set; }
    public Guid CashAccountId { get; set; }
    public decimal Amount { get; set; }
    public decimal Fee { get; set; }
    public decimal CashFee { get; set; }
    public Guid? PartyId { get; set; }
    public decimal Due { get; set; }
    /// <summary>
    /// Nullable, unlike the other amounts, so a missing discount stays distinct from a zero
    /// discount.
    /// </summary>
    public decimal? CustomerDiscount { get; set; }
    public decimal DsrDue { get; set; }
    public decimal DsrCharge { get; set; }
    public decimal DeferredCommission { get; set; }
    public bool OfferCashback { get; set; }
    public string? CustomerMsisdn { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }
    public Guid? ClientRef { get; set; }
    /// <summary>
    /// Cancellation is recorded only in this timestamp. The class has no status field, so null
    /// means not cancelled.
    /// </summary>
    public DateTimeOffset? CancelledAtUtc { get; set; }
}
