/*
 * Exchanges are keyed by the posted invoice's id, and PreviewAsync takes the same input and result
 * type as ExchangeAsync; cancelling is keyed by the new sale's id instead.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>Exchanges against a posted sales invoice.</summary>
public interface ISalesExchangeService
{
    Task<Result<ExchangeResultDto>> ExchangeAsync(Guid invoiceId, ExchangeInput input, CancellationToken ct);
    Task<Result<ExchangeResultDto>> PreviewAsync(Guid invoiceId, ExchangeInput input, CancellationToken ct);
    Task<Result> CancelExchangeAsync(Guid newSaleId, CancelDocument input, CancellationToken ct);
}
