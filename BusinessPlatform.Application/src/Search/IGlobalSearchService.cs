/*
 * Immutable records that carry global search results: one hit shape each for transactions, parties
 * and items, a record of six per-section boolean flags, and a result that groups the three hit
 * lists.
 */
namespace BusinessPlatform.Application.Search;

public sealed record SearchTxnHit(Guid Id, string DocKind, DateOnly Date, string Number, string Party, decimal Amount, string Status);
public sealed record SearchPartyHit(Guid Id, string Name, string? Phone, BusinessPlatform.Domain.Enums.PartyKind Kind, decimal Balance);
public sealed record SearchItemHit(Guid Id, string Name, string? Sku, decimal SalePrice, decimal QtyOnHand, string? ImageUrl, bool IsService);

public sealed record SearchSections(bool Sales, bool Purchases, bool Payments, bool Cashbook, bool Parties, bool Items);
/// <summary>
/// ItemTotal is an optional trailing parameter, so it is 0 whenever a caller leaves it out.
/// </summary>
public sealed record GlobalSearchResult(
    IReadOnlyList<SearchTxnHit> Transactions,
    IReadOnlyList<SearchPartyHit> Parties,
    IReadOnlyList<SearchItemHit> Items,
    int ItemTotal = 0);
