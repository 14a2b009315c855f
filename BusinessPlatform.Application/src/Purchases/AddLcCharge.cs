namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Records a bank-imposed charge against a Purchase's Letter of Credit (commission, cover charge,
/// correspondent fee, etc.).
/// </summary>
public sealed record AddLcCharge(
    DateOnly Date,
    decimal Amount,
    string? Note = null,
    Guid? ClientRef = null);
