using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Agent;

/// <summary>
/// Percent charges amount×rate/100; PerThousand charges amount×rate/1000. For 5,000 at rate 4 that
/// gives 200 or 20.
/// </summary>
public enum CommissionMode { Percent, PerThousand }
/// <summary>
/// PerTransaction earns commission on each transaction; AtPurchase earns it when float is bought.
/// </summary>
public enum AgentCommissionPoint { PerTransaction, AtPurchase }

public interface IAgentService
{
    Task<IReadOnlyList<AgentTxnDto>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct);
    Task<AgentTxnDto> GetAsync(Guid id, CancellationToken ct);
    Task<AgentSummaryDto> SummaryAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// Creates a posted transaction; commission follows the saved mode and point.
    /// </summary>
    Task<Result<AgentTxnDto>> CreateAsync(CreateAgentTxn input, CancellationToken ct);

    /// <summary>Float movement — the DSR topping up from, or settling back to,
    /// the owner. No commission. The sign comes from the input.</summary>
    Task<Result<AgentTxnDto>> CreateFloatAsync(CreateDsrFloatTxn input, CancellationToken ct);

    /// <summary>Stage an accrued agent commission against the float account
    /// <paramref name="floatAccountId"/>.</summary>
    Task<Result<(Guid, string)>> StageCommissionAsync(Guid floatAccountId,
        decimal amount, DateOnly date, string? note, CancellationToken ct);

    /// <summary>Reverse a posted agent transaction.</summary>
    Task<Result> CancelAsync(Guid id, CancellationToken ct);

    /// <summary>Reverse + repost a posted agent transaction.</summary>
    Task<Result<AgentTxnDto>> CorrectAsync(Guid id, CreateAgentTxn input, CancellationToken ct);
    /// <summary>
    /// Settings decide how commission is calculated for later transactions.
    /// </summary>
    Task<AgentSettingsDto> GetSettingsAsync(CancellationToken ct);
    Task<Result<AgentSettingsDto>> SaveSettingsAsync(SaveAgentSettings input, CancellationToken ct);
}
