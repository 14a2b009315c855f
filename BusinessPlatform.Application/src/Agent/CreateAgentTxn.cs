using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Agent;

/// <summary>
/// Input for creating one agent transaction.
/// </summary>
/// <param name="Kind">What the transaction is.</param>
/// <param name="FloatAccountId">The agent e-money float account the transaction moves through.</param>
/// <param name="CashAccountId">The agent's physical cash or agent-bank account.</param>
/// <param name="Date">Date of the transaction.</param>
/// <param name="Amount">Face amount of the transaction.</param>
/// <param name="Fee">Fee for the transaction.</param>
/// <param name="CustomerMsisdn">Customer MSISDN.</param>
/// <param name="Reference">E-money-system reference.</param>
/// <param name="Note">Narration.</param>
/// <param name="CustomerCharge">What the customer paid as a charge, if any.</param>
/// <param name="ClientRef">Optional client-supplied idempotency key.</param>
/// <param name="PartyId">The customer party, or null for a walk-in customer.</param>
/// <param name="Due">Cash the customer still owes, if any.</param>
/// <param name="ConfirmDuplicateReference">Whether reusing an existing reference was confirmed.</param>
/// <param name="CustomerDiscount">Cash discount given to the customer, if any.</param>
/// <param name="CustomerDiscountPercent">Percentage the discount was computed from, if any.</param>
/// <param name="OfferCashback">Whether the customer consented to cashback.</param>
/// <param name="Paid">What the customer paid, if recorded.</param>
public sealed record CreateAgentTxn(
    AgentTxnKind Kind,
    Guid FloatAccountId,
    Guid CashAccountId,
    DateOnly Date,
    decimal Amount,
    decimal Fee,
    string? CustomerMsisdn,
    string? Reference,
    string? Note,
    decimal? CustomerCharge = null,
    Guid? ClientRef = null,
    Guid? PartyId = null,
    decimal? Due = null,
    bool ConfirmDuplicateReference = false,
    decimal? CustomerDiscount = null,
    decimal? CustomerDiscountPercent = null,
    bool OfferCashback = false,
    decimal? Paid = null);
