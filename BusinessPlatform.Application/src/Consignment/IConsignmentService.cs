using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Consignment;

namespace BusinessPlatform.Application.Consignment;

/// <summary>
/// The consignment desk: receiving goods on deposit, settlement, advances, and the
/// derived views over them.
/// </summary>
public interface IConsignmentService
{
    // ---------------------------------------------------------------- receiving

    Task<PagedResult<LotListItem>> ListLotsAsync(
        PageRequest page, ConsignmentLotStatus? status, Guid? consignorId, CancellationToken ct);

    /// <summary>
    /// Unknown ids come back as a failed Result rather than an exception.
    /// </summary>
    Task<Result<LotDto>> GetLotAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Receive goods from a consignor.
    /// </summary>
    Task<Result<LotDto>> ReceiveLotAsync(ReceiveLot input, CancellationToken ct);

    /// <summary>
    /// Cancel the receipt.
    /// </summary>
    Task<Result> CancelLotAsync(Guid id, Sales.CancelDocument input, CancellationToken ct);

    // ---------------------------------------------------------------- selling

    /// <summary>
    /// The lots with goods still on them that carry a given item — the pickable
    /// ones.
    /// </summary>
    Task<IReadOnlyList<OpenLotDto>> OpenLotsAsync(Guid? productId, Guid? variantId, CancellationToken ct);

    /// <summary>
    /// What would settling this lot pay? Built by the settle screen to show the
    /// figures it is about to ask for.
    /// </summary>
    Task<Result<SettlementFigures>> PreviewSettlementAsync(Guid lotId, SettleLot input, CancellationToken ct);

    /// <summary>
    /// Settle a lot's outstanding revenue.
    /// </summary>
    Task<Result<SettlementDto>> SettleLotAsync(Guid lotId, SettleLot input, CancellationToken ct);

    /// <summary>
    /// Settlements have their own ids, separate from the lot they settle.
    /// </summary>
    Task<Result<SettlementDto>> GetSettlementAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Paged like the lot list, so the caller supplies the page size.
    /// </summary>
    Task<PagedResult<SettlementListItem>> ListSettlementsAsync(PageRequest page, CancellationToken ct);

    /// <summary>
    /// Cancel a settlement, restoring what it reduced.
    /// </summary>
    Task<Result> CancelSettlementAsync(Guid id, Sales.CancelDocument input, CancellationToken ct);

    // ---------------------------------------------------------------- advances

    Task<Result<AdvanceDto>> RecordAdvanceAsync(RecordAdvance input, CancellationToken ct);

    /// <summary>
    /// A null consignorId lists advances for every consignor.
    /// </summary>
    Task<IReadOnlyList<AdvanceDto>> ListAdvancesAsync(Guid? consignorId, CancellationToken ct);

    /// <summary>
    /// Cancel an advance.
    /// </summary>
    Task<Result> CancelAdvanceAsync(Guid id, Sales.CancelDocument input, CancellationToken ct);

    // ---------------------------------------------------- consignor statement/summary

    /// <summary>
    /// One consignor's settlements, advances and what remains owing to them over all
    /// their goods.
    /// </summary>
    Task<Result<ConsignorStatementDto>> StatementAsync(Guid partyId, CancellationToken ct);

    /// <summary>
    /// Platform-wide figures for the screen's summary row.
    /// </summary>
    Task<ConsignmentSummaryDto> SummaryAsync(DateOnly? from, DateOnly? to, CancellationToken ct);
}
