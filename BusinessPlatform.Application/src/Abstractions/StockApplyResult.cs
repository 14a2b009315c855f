namespace BusinessPlatform.Application.Abstractions;

/// <summary>
/// Result of applying one stock line: the base-quantity change, the unit cost and the cost
/// amount, plus the resolved lot values when they are known.
/// </summary>
public readonly record struct StockApplyResult(
    decimal QtyBaseDelta,
    decimal UnitCost,
    decimal CostAmount)
{
    /// <summary>Batch number, received date and expiry date of the resolved lot; null / default
    /// when not set.</summary>
    public string? BatchNo { get; init; }
    /// <summary>
    /// ReceivedOn is not nullable, so an unset value reads as default(DateOnly) rather than null.
    /// </summary>
    public DateOnly ReceivedOn { get; init; }
    public DateOnly? ExpiryDate { get; init; }
}
