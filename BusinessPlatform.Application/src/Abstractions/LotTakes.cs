namespace BusinessPlatform.Application.Abstractions;

/// <summary>
/// One take of a consumption plan: how much of ONE lot to take and for how much.
/// </summary>
public readonly record struct LotTake(
    Guid LotId,
    string? BatchNo,
    DateOnly ReceivedOn,
    DateOnly? ExpiryDate,
    decimal QtyBase,
    decimal UnitCost,
    decimal CostAmount);

/// <summary>
/// Issue of lot takes, in order, for one stock-out.
/// </summary>
public sealed record LotIssue(
    IReadOnlyList<LotTake> Takes)
{
    /// <summary>Total qty the issue will remove from stock (SUM QtyBase).</summary>
    public decimal QtyBase => Takes.Sum(t => t.QtyBase);

    /// <summary>Total value of the issue (SUM CostAmount).</summary>
    public decimal CostAmount => Takes.Sum(t => t.CostAmount);

    /// <summary>Portion of the request that could not be planned against lots.</summary>
    public decimal ShortQtyBase { get; init; }

    /// <summary>The single batch number this issue maps to; NULL when the lots carry different numbers or none.</summary>
    public string? SingleBatchNo =>
        Takes.Select(t => t.BatchNo).Distinct().ToList() is { Count: 1 } batches && batches[0] is { Length: > 0 } batch ? batch : null;
}
