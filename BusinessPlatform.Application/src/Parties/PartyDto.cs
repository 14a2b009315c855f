/*
 * Immutable records that carry a party's contact, credit and balance details, and group parties
 * that share one phone number.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Parties;

/// <summary>
/// Parameters from RewardPoints onward have defaults, so positional constructions that stop at
/// PhotoUrl still compile.
/// </summary>
public sealed record PartyDto(
    Guid Id,
    string Name,
    PartyKind Kind,
    string? Phone,
    string? Email,
    string? AddressLine,
    decimal? CreditLimit,
    int? PaymentTermDays,
    decimal Balance,
    bool IsSystemWalkIn,
    bool IsActive,
    string? PhotoUrl,
    int RewardPoints = 0,
    DateOnly? PromiseDate = null,
    string? Note = null,
    bool IsWholesaleBuyer = false,
    string? WhatsApp = null,
    string? City = null,
    string? TaxId = null,
    int PausedPlans = 0,
    DateOnly? LastActivityOn = null);

/// <summary>
/// Splits the parties for one phone into a single Holder and a read-only list of Others.
/// </summary>
public sealed record DuplicatePhoneGroup(
    string Phone,
    DuplicatePhoneParty Holder,
    IReadOnlyList<DuplicatePhoneParty> Others);

public sealed record DuplicatePhoneParty(
    Guid Id,
    string Name,
    PartyKind Kind,
    decimal Balance,
    DateOnly? LastActivityOn);
