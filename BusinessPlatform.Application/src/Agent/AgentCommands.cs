/*
 * Defines two immutable records for agent transactions: a command holding the inputs for creating
 * a float-wallet transaction, whose optional fields default to null, zero or false, and a flat
 * shape of a recorded transaction pairing account and party ids with their names.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Agent;

/// <summary>Create a B2B Receive/Due/Settle transaction against a float wallet.</summary>
public sealed record CreateDsrFloatTxn(AgentTxnKind Kind, Guid FloatAccountId, DateOnly Date,
    decimal Amount, decimal Settled, Guid? CashAccountId = null, decimal Due = 0,
    Guid? PartyId = null, string? Reference = null, string? Note = null, Guid? ClientRef = null,
    bool ConfirmDuplicateReference = false);

/// <summary>
/// Parameters from CashFee onward have defaults, so it can be built from the first thirteen values
/// alone.
/// </summary>
public sealed record AgentTxnDto(Guid Id, string Number, AgentTxnKind Kind, DateOnly Date,
    Guid FloatAccountId, string FloatName, Guid CashAccountId, string CashName,
    decimal Amount, decimal Fee, string? CustomerMsisdn, string? Reference, string? Note,
    decimal CashFee = 0, string? FloatProvider = null, bool IsCancelled = false,
    Guid? PartyId = null, string? PartyName = null, decimal Due = 0, decimal Discount = 0,
    decimal DsrDue = 0, decimal DsrCharge = 0, decimal Settled = 0, decimal Deferred = 0,
    bool OfferCashback = false);
