/*
 * Records one settlement against a consignment lot and its consignor: gross sales and quantity
 * sold, the commission terms and amount, charges split into kept and paid-on totals, advances
 * applied and the resulting net payable. The commission terms are copied as separate fields beside
 * ConsignmentLotId rather than read through it. Charge and advance rows hang off it in two child
 * collections.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Consignment;

public class ConsignmentSettlement : TenantEntity, ICancelStamped
{
    public string Number { get; set; } = default!;
    public Guid ConsignmentLotId { get; set; }
    public Guid ConsignorPartyId { get; set; }
    public Guid? BranchId { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>
    /// A new settlement starts Confirmed unless the creator sets another status.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;

    public decimal GrossSales { get; set; }
    public decimal QtySold { get; set; }
    public decimal CommissionPercent { get; set; }
    public decimal? CommissionPerUnit { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal ChargesKept { get; set; }
    public decimal ChargesPaidOn { get; set; }
    public decimal AdvanceApplied { get; set; }
    public decimal NetPayable { get; set; }

    public Guid? PaidOnAccountId { get; set; }
    public string? Note { get; set; }
    public Guid? ClientRef { get; set; }

    /// <summary>
    /// These two cancel stamps belong to ICancelStamped and stay null until the settlement is
    /// cancelled.
    /// </summary>
    public Guid? CancelledByUserId { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }

    /// <summary>
    /// Both child collections start empty rather than null.
    /// </summary>
    public ICollection<ConsignmentSettlementCharge> Charges { get; set; } = new List<ConsignmentSettlementCharge>();
    public ICollection<ConsignmentSettlementAdvance> Advances { get; set; } = new List<ConsignmentSettlementAdvance>();
}
