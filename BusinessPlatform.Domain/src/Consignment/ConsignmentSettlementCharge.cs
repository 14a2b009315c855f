/*
 * Holds one numbered charge line of a settlement, with a label, an amount and an optional per-unit
 * rate.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Consignment;

public class ConsignmentSettlementCharge : TenantEntity
{
    public Guid ConsignmentSettlementId { get; set; }
    public int LineNo { get; set; }
    public string Label { get; set; } = default!;
    public decimal? RatePerUnit { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// The KeptByArat flag decides which side the amount falls on, alongside the settlement's
    /// ChargesKept and ChargesPaidOn totals.
    /// </summary>
    public bool KeptByArat { get; set; }
}
