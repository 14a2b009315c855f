using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sync;

/// <summary>
/// Wire shape for an Upsert.Party push from a device. Mirrors Domain.Entities.Party's
/// synced fields. OpeningBalance is intentionally omitted — server-authoritative on
/// first insert, never updated by sync.
/// </summary>
public sealed record SyncParty(
    Guid Id,
    string Name,
    PartyKind Kind,
    string? Phone,
    string? City,
    decimal Balance,
    int? PaymentTermDays,
    int RewardPoints,
    bool IsSystemWalkIn,
    bool IsActive,
    bool IsDeleted,
    string? PhotoUrl,
    DateOnly? PromiseDate = null,
    string? Note = null,
    bool IsWholesaleBuyer = false);
