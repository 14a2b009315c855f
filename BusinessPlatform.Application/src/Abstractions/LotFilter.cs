namespace BusinessPlatform.Application.Abstractions;

/// <summary>
/// How the Posting Service resolves the <c>Stock Lot</c> a stock line uses.
/// </summary>
public abstract record LotFilter
{
    /// <summary>Singleton FIFO pick used when the caller supplies no lot</summary>
    public static readonly LotFilter AutoPick = new Auto();

    /// <summary><c>Mode = AutoPick</c> — FIFO pick across the available lots.</summary>
    public sealed record Auto : LotFilter;

    /// <summary><c>Mode = Number</c> — caller picked a specific lot by its batch number.</summary>
    public sealed record Number(string BatchNo) : LotFilter;

    /// <summary><c>Mode = Exact</c> — caller knows the lot's id.</summary>
    public sealed record Exact(Guid LotId) : LotFilter;

    /// <summary>Choose a lot filter from the optional hints the caller
    /// supplied: an explicit lot id wins, then a trimmed batch number, then
    /// automatic FIFO pick.</summary>
    public static LotFilter For(Guid? lotId, string? batchNo) =>
        lotId is { } id ? new Exact(id)
        : !string.IsNullOrWhiteSpace(batchNo) ? new Number(batchNo!.Trim())
        : AutoPick;
}
