/*
 * Immutable records carrying party details, balance adjustments, promise notes, address changes
 * and ledger rows as plain values.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Parties;

/// <summary>
/// Optional fields default to null, OpeningBalance to zero and IsActive to true, so callers need to
/// pass only Name, Kind and the values they set.
/// </summary>
public sealed record SaveParty(
    string Name,
    PartyKind Kind,
    string? Phone       = null,
    string? WhatsApp    = null,
    string? Email       = null,
    string? AddressLine = null,
    string? City        = null,
    string? TaxId       = null,
    decimal? CreditLimit                    = null,
    int? PaymentTermDays                    = null,
    decimal OpeningBalance                  = 0,
    bool IsActive                           = true,
    string? PhotoUrl    = null);

/// <summary>
/// Running sits beside each row's Debit and Credit as a value that is passed in; this record does
/// not compute it.
/// </summary>
public sealed record PartyLedgerRow(DateOnly Date, string DocType, string Number, decimal Debit, decimal Credit, decimal Running);

/// <summary>
/// Direction is held in the Increase flag rather than the sign of Amount, and nothing here requires
/// Amount to be positive.
/// </summary>
public sealed record AdjustPartyBalance(
    decimal Amount,
    bool Increase,
    DateOnly Date,
    string? Remarks = null);

public sealed record SetPartyKhata(DateOnly? PromiseDate, string? Note);

public sealed record SetPartyAddress(string AddressLine, string? City = null);
