namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Applies funds from the LC's margin BalanceBucket to settle this Purchase's LC debt
/// at the given Rate.
/// </summary>
public sealed record PayLcMargin(
    DateOnly Date,
    decimal Rate,
    string? Note = null,
    Guid? ClientRef = null,
    bool ConfirmRate = false);
