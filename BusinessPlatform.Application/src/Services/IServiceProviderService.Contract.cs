/*
 * Declares service-provider maintenance plus three linked sets: referrer rules per provider,
 * consumables per service product, and commission, read as balances or a dated statement and
 * settled through PayCommissionAsync.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Services;

/// <summary>Service providers — their referrer rules, consumables and commission.</summary>
public interface IServiceProviderService
{
    Task<IReadOnlyList<ServiceProviderListItem>> ListAsync(bool activeOnly, CancellationToken ct);
    Task<Result<ServiceProviderDto>> GetAsync(Guid id, CancellationToken ct);
    Task<Result<ServiceProviderDto>> CreateAsync(SaveServiceProvider input, CancellationToken ct);
    Task<Result<ServiceProviderDto>> UpdateAsync(Guid id, SaveServiceProvider input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
    Task<Result<IReadOnlyList<ReferrerRuleDto>>> GetReferrerRulesAsync(Guid providerId, CancellationToken ct);
    /// <summary>
    /// Takes a list of rules and returns a rule list of the same type that GetReferrerRulesAsync
    /// yields.
    /// </summary>
    Task<Result<IReadOnlyList<ReferrerRuleDto>>> SetReferrerRulesAsync(Guid providerId, IReadOnlyList<ReferrerRuleInput> rules, CancellationToken ct);
    Task<Result<ServiceConsumablesDto>> GetConsumablesAsync(Guid serviceProductId, CancellationToken ct);
    /// <summary>
    /// Consumables are keyed by the service product's id, not by the provider.
    /// </summary>
    Task<Result<ServiceConsumablesDto>> SetConsumablesAsync(Guid serviceProductId, IReadOnlyList<ServiceConsumableInput> consumables, CancellationToken ct);
    Task<IReadOnlyList<CommissionBalanceDto>> CommissionBalancesAsync(CancellationToken ct);
    Task<Result> PayCommissionAsync(PayCommissionInput input, CancellationToken ct);
    Task<Result<ProviderStatementDto>> ProviderStatementAsync(Guid providerId, DateOnly from, DateOnly to, CancellationToken ct);
}
