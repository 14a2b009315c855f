/*
 * Links one settlement to one advance and records the amount of that advance applied to it.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Consignment;

public class ConsignmentSettlementAdvance : TenantEntity
{
    public Guid ConsignmentSettlementId { get; set; }
    public Guid ConsignmentAdvanceId { get; set; }
    public decimal Amount { get; set; }
}
