/*
 * Records one cash count for an account and returns that account's count history, cut to take
 * entries.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Finance;

public interface ICashCountService
{
    Task<Result<CashCountDto>> RecordAsync(Guid accountId, RecordCashCount input, CancellationToken ct);

    Task<IReadOnlyList<CashCountDto>> HistoryAsync(Guid accountId, int take, CancellationToken ct);
}
