/*
 * Represents one consignment lot that a consignor party lodges at a warehouse on a date, with a
 * commission percent and an optional per-unit commission, owning the received line items in Lines.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Consignment;

public class ConsignmentLot : TenantEntity
{
    public string Number { get; set; } = default!;
    public Guid ConsignorPartyId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid? BranchId { get; set; }
    public DateOnly Date { get; set; }
    public ConsignmentLotStatus Status { get; set; }

    public decimal CommissionPercent { get; set; }
    /// <summary>
    /// Nullable, unlike CommissionPercent, so a lot can carry a percent with no per-unit rate.
    /// </summary>
    public decimal? CommissionPerUnit { get; set; }

    public string? Note { get; set; }
    public Guid? ClientRef { get; set; }

    /// <summary>
    /// Starts as an empty list, so code can add lines without a null check.
    /// </summary>
    public ICollection<ConsignmentLotLine> Lines { get; set; } = new List<ConsignmentLotLine>();
}
