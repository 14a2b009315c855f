using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Storage;

/// <summary>
/// "Party has kept N bags of a commodity in a lot." <c>ClientRef</c> is an optional client-chosen id.
/// </summary>
public sealed record ReceiveStorageLot(
    Guid PartyId,
    DateOnly Date,
    int Bags,
    string? Commodity = null,
    string? Season = null,
    decimal? RatePerBag = null,
    string? Chamber = null,
    string? Floor = null,
    string? Rack = null,
    string? Note = null,
    Guid? ClientRef = null);

/// <summary>
/// "Party is taking N bags out, paying this much."
/// </summary>
public sealed record ReleaseStorageBags(
    int Bags,
    DateOnly Date,
    Guid? ClientRef = null,
    bool ReleaseAnyway = false,
    IReadOnlyList<SalesPaymentInput>? Payments = null,
    string? Note = null);

/// <summary>
/// "Party is borrowing this amount against a stored lot." FinancialAccountId is optional, and
/// ClientRef is an optional client-chosen id, as on the other storage commands.
/// </summary>
public sealed record LendAgainstLot(
    DateOnly Date,
    decimal Amount,
    Guid? FinancialAccountId = null,
    string? Note = null,
    Guid? ClientRef = null);
