using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// SMS credit balance — an append-only <c>sms_credit_entries</c> ledger
/// mirrored by a derived cached balance.
/// </summary>
public interface ISmsCreditService
{
    /// <summary>
    /// Current balance for one account, read from the cached balance that mirrors the ledger.
    /// </summary>
    Task<SmsBalanceDto> GetBalanceAsync(Guid userId, CancellationToken ct);

    /// <summary>Debit prepaid credits only (purchased/plan pools, never
    /// trial). Returns false (debits nothing) on overdraft.</summary>
    Task<bool> TryDebitPurchasedAsync(Guid ownerUserId, int credits, CancellationToken ct);
    /// <summary>
    /// Counterpart of TryDebitPurchasedAsync; credits return to the purchased pool, not the trial
    /// pool.
    /// </summary>
    Task RefundPurchasedAsync(Guid ownerUserId, int credits, CancellationToken ct);

    /// <summary>
    /// Try to debit atomically, so two concurrent sends can not both slip
    /// past a balance that only one of them could afford.
    /// Returns false (and debits nothing) when the balance is short.
    /// </summary>
    Task<bool> TryDebitAsync(Guid ownerUserId, int credits, CancellationToken ct);

    /// <summary>
    /// Refund a debit that never produced a send.
    /// </summary>
    Task RefundAsync(Guid ownerUserId, int credits, CancellationToken ct);

    /// <summary>
    /// Grant a plan's credit allowance for the period
    /// <paramref name="periodStartUtc"/> to <paramref name="periodEndUtc"/>.
    /// </summary>
    Task GrantPlanCreditsAsync(Guid ownerUserId, int credits,
        DateTimeOffset periodStartUtc, DateTimeOffset periodEndUtc,
        Guid? referenceId, CancellationToken ct);

    /// <summary>
    /// Add purchased credits, a pool separate from plan credits.
    /// </summary>
    Task AddPurchasedAsync(Guid ownerUserId, int credits, Guid? referenceId,
        string? note, CancellationToken ct);

    /// <summary>
    /// Void plan credits whose validity window has lapsed. Returns how many
    /// were voided.
    /// </summary>
    Task<int> ExpireLapsedCreditsAsync(CancellationToken ct);

    /// <summary>
    /// Manual adjustment: a signed entry with the operator's note — positive
    /// adds, negative claws back.
    /// </summary>
    Task<Result<SmsCreditEntryDto>> AdjustAsync(Guid ownerUserId, int credits,
        string note, CancellationToken ct);

    /// <summary>
    /// The effective SMS rate for <paramref name="ownerUserId"/>: this
    /// account's override, else the platform default.
    /// </summary>
    Task<decimal> GetRateAsync(Guid ownerUserId, CancellationToken ct);

    /// <summary>Newest-first ledger reading for one account.</summary>
    Task<IReadOnlyList<SmsCreditEntryDto>> ListEntriesAsync(
        Guid ownerUserId, int take, CancellationToken ct);
}
