using BusinessPlatform.Domain.Storage;

namespace BusinessPlatform.Application.Storage;

/// <summary>
/// A lot opened up: its full detail, every release against it, and the
/// advances on the account of it — the read the receiving desk shows when a
/// lot is picked, and the fullest record of what it has cost so far.
/// </summary>
public sealed record StorageLotDto(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    string? PartyPhone,
    string Season,
    string? Commodity,
    DateOnly ReceivedOn,
    int BagsIn,
    int BagsOut,
    int BagsBalance,
    decimal RatePerBag,
    string? Chamber,
    string? Floor,
    string? Rack,
    string? Note,
    StorageLotStatus Status,
    /// <summary>Rent actually on the books, across every release.</summary>
    decimal RentBilled,
    /// <summary>Rent the lot would owe if it were cleared now — what release settles against.</summary>
    decimal RentIfAllReleased,
    /// <summary>What still has to be billed on the bags left in the store.</summary>
    decimal RentStillToBill,
    /// <summary>Money lent against the lot and not yet paid back.</summary>
    decimal AdvanceOutstanding,
    IReadOnlyList<StorageReleaseDto> Releases,
    IReadOnlyList<StorageAdvanceDto> Advances);

/// <summary>
/// One page of the member file — a farmer's or trader's standing with the
/// store.
/// </summary>
public sealed record StorageFarmerDto(
    Guid PartyId,
    string PartyName,
    string? Phone,
    /// <summary>Bags held across the party's open lots.</summary>
    int BagsHeld,
    /// <summary>Rent billed across their lots, open and closed.</summary>
    decimal RentBilled,
    /// <summary>
    /// What rent they are carrying — the total on bags still held.
    /// </summary>
    decimal RentDue,
    /// <summary>Advances not yet paid back.</summary>
    decimal AdvanceOutstanding,
    /// <summary>
    /// All-time rent billed against all-time payments.
    /// </summary>
    decimal Balance,
    IReadOnlyList<StorageLotListItem> Lots);
