/*
 * Holds one numbered product or variant line of a consignment lot and tracks its received, sold,
 * returned and wasted quantities.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Consignment;

public class ConsignmentLotLine : TenantEntity
{
    public Guid ConsignmentLotId { get; set; }
    public ConsignmentLot Lot { get; set; } = default!;
    public int LineNo { get; set; }

    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }

    public decimal QtyReceived { get; set; }
    public decimal QtySold { get; set; }
    public decimal QtyReturned { get; set; }
    public decimal QtyWasted { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Computed on every read and not stored. For example, 10 received, 6 sold, 2 returned and 1
    /// wasted leaves 1. Nothing clamps the result, so it goes below zero if the outflows exceed
    /// QtyReceived.
    /// </summary>
    public decimal Remaining => QtyReceived - QtySold - QtyReturned - QtyWasted;
}
