/*
 * Declares the sales-invoice contract: paged lists and a summary for reading, lot and serial
 * lookups per product, variant and warehouse for building lines, then create, correct and job-bill
 * calls, delivery-tracking calls and cancellation, keyed by invoice id where one exists.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>Sales invoices — listing, creation, correction, delivery and cancellation.</summary>
public interface ISalesService
{
    Task<PagedResult<SalesInvoiceListItem>> ListAsync(PageRequest page, CancellationToken ct);
    /// <summary>
    /// Courier labels page like the invoice list and are narrowed by the courier name and the
    /// codOnly flag.
    /// </summary>
    Task<PagedResult<CourierLabelRowDto>> CourierLabelsAsync(PageRequest page, string? courier, bool codOnly, CancellationToken ct);
    Task<SalesSummaryDto> SummaryAsync(CancellationToken ct);
    Task<Result<IReadOnlyList<SaleLotDto>>> LotsAsync(Guid productId, Guid? variantId, Guid? warehouseId, CancellationToken ct);
    Task<Result<IReadOnlyList<string>>> SerialsAsync(Guid productId, Guid? variantId, Guid? warehouseId, CancellationToken ct);
    Task<Result<SalesInvoiceDto>> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// partyId is optional and follows the token, so callers that pass only the filter and token
    /// still compile.
    /// </summary>
    Task<EmiBookDto> EmiBookAsync(string? filter, CancellationToken ct, Guid? partyId = null);
    Task<Result<SalesInvoiceDto>> CreateAsync(CreateSalesInvoice input, CancellationToken ct);
    Task<Result<SalesInvoiceDto>> CorrectAsync(Guid id, CorrectSalesInvoice input, CancellationToken ct);
    /// <summary>
    /// A job bill is keyed by the job's id, not an invoice id, yet yields a sales invoice.
    /// </summary>
    Task<Result<SalesInvoiceDto>> CreateJobBillAsync(Guid jobId, CreateJobBill input, CancellationToken ct);
    Task<Result> SetDeliveryStageAsync(Guid id, DeliveryStage stage, CancellationToken ct);
    Task<Result<ChallanDispatch>> SetDispatchAsync(Guid id, ChallanDispatch input, CancellationToken ct);
    Task<Result<SalesInvoiceDto>> MarkDeliveredAsync(Guid id, MarkDelivered input, CancellationToken ct);
    Task<Result> ReturnUndeliveredAsync(Guid id, ReturnParcel input, CancellationToken ct);
    Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct);
}
