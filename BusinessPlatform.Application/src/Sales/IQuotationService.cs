/*
 * Covers quotations from a paged list through read, create and update, ending in conversion, the
 * only call that returns a sales invoice.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>Quotations, and their conversion into a sales invoice.</summary>
public interface IQuotationService
{
    Task<PagedResult<QuotationListItem>> ListAsync(PageRequest page, CancellationToken ct);
    Task<Result<QuotationDto>> GetAsync(Guid id, CancellationToken ct);
    Task<Result<QuotationDto>> CreateAsync(CreateQuotation input, CancellationToken ct);
    /// <summary>
    /// Update takes the same CreateQuotation shape as create, so a field added for one reaches
    /// both.
    /// </summary>
    Task<Result<QuotationDto>> UpdateAsync(Guid id, CreateQuotation input, CancellationToken ct);
    Task<Result<SalesInvoiceDto>> ConvertAsync(Guid id, ConvertQuotation input, CancellationToken ct);
}
