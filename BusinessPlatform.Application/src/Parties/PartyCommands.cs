namespace BusinessPlatform.Application.Parties;

using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

/// <summary>
/// Request to write off part of a party's balance. The Amount sign and whether the receivable or
/// payable side is written off are left to the handler, since the request carries no direction
/// flag.
/// </summary>
public sealed record WaivePartyBalance(
    decimal Amount, PartyWaiverReason Reason, DateOnly Date,
    string? Note = null, Guid? ClientRef = null);

/// <summary>
/// Loss/bad-debt write-off or goodwill concession — the third financial
/// outcome of a balance, distinct from a payment (cash moved) and a return
/// (merchandise back): it MOVES THE BOOKS though no cash and no goods move.
/// Receivable = money we were owed, now written off; payable = goods taken
/// and counted but never paid for.
/// </summary>
public sealed record PartyWaiverDto(
    Guid Id, string Number, Guid PartyId, DateOnly Date, decimal Amount,
    bool Receivable, PartyWaiverReason Reason, string? Note,
    bool IsCancelled, DateTimeOffset At);
