using System;
using System.Runtime.CompilerServices;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Parties;

/// <summary>
/// One creditor this shop owes — a party whose balance is negative,
/// meaning the shop holds their money.
///
/// This is a payables note, not a payment scheduler: <c>Owed</c> is the
/// amount the shop has to give this party, reported as-is.
///
/// <c>OldestBillDate</c> is the oldest bill date for this party;
/// <c>LastPaidDate</c> is the most recent payment made to it.
/// </summary>
public sealed record PayableRow(
    Guid PartyId,
    string Name,
    string? Phone,
    PartyKind Kind,
    decimal Owed,
    DateOnly? OldestBillDate,
    DateOnly? LastPaidDate,
    string? Note);
