namespace BusinessPlatform.Application.Parties;

/// <summary>Archived is true when the party had history and was set inactive instead of deleted.</summary>
public sealed record PartyDeleteResult(bool Archived);

/// <summary>A party's khata card: the last-75-day money in / money out / profit-loss and its latest rows.</summary>
public sealed record PartyKhataSummary(decimal MoneyIn, decimal MoneyOut, decimal ProfitLoss, IReadOnlyList<PartyLedgerRow> Recent);

/// <summary>A party's own sell rate for a product; a null VariantId covers the whole product.</summary>
public sealed record PartyItemRateDto(Guid ProductId, Guid? VariantId, decimal Rate);

/// <summary>The customer price tier the party is pinned to; null clears the pin.</summary>
public sealed record SetPartyPriceTier(string? Tier);
