using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Abstractions;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// What leaves the deferred account the moment an agent sells: the WHOLE settlement when the float
/// is spent down below 0.005, otherwise the deferred balance in proportion to how
/// much of the float was sold. Pure so the split is provable without a database.
/// </summary>
internal static class DeferredRechargeCommission
{
    public const string LockKind = "agent-float";

    /// <summary>
    /// Sold share of the float sets the release: deferred 10, sold 25 of a 100 float gives 2.50,
    /// rounded to cents with midpoints away from zero and capped at the deferred balance.
    /// </summary>
    public static decimal ReleaseFor(decimal deferred, decimal sold, decimal floatBefore, decimal floatAfter)
    {
        // A zero or negative deferred balance or sale releases nothing, so no journal lines are
        // owed.
        if (deferred <= 0m || sold <= 0m) return 0m; // nothing owed, nothing sold
        // The float was spent down to nothing, so what the agent bought was everything they carried.
        if (floatAfter < 0.005m || floatBefore <= 0m) return deferred;
        // A non-positive floatBefore has already returned above, so this division never divides by
        // zero.
        return Math.Min(deferred, Math.Round(sold * deferred / floatBefore, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Ensures the control account exists before it is used, so callers need not create it first.
    /// </summary>
    public static Task<Guid> DeferredAccountAsync(IJournalService journal, CancellationToken ct) =>
        journal.EnsureControlAccountAsync(ControlAccountType.DeferredRechargeCommission, "1299", "Deferred Recharge Commission", AccountType.Liability, NormalBalance.Credit, ct);

    public static Task<Guid> IncomeAccountAsync(IJournalService journal, CancellationToken ct) =>
        journal.EnsureControlAccountAsync(ControlAccountType.AgentCommissionIncome, "4930", "Agent Commission Income", AccountType.Income, NormalBalance.Credit, ct);

    /// <summary>
    /// Debits the deferred liability and credits income by the same amount, so the pair always
    /// balances.
    /// </summary>
    public static async Task<JournalLineInput[]> LinesAsync(IJournalService journal, decimal released, CancellationToken ct) => new[]
    {
        new JournalLineInput(await DeferredAccountAsync(journal, ct), released, 0, null, "Agent: DSR commission earned"),
        new JournalLineInput(await IncomeAccountAsync(journal, ct), 0, released, null, "Agent commission"),
    };
}
