using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// One SR's van run: goods loaded from a store into the van's own warehouse,
/// sold on the road, and settled (cash deposited, commission and missing goods
/// booked). At most one Open trip per SR.
/// </summary>
public class VanTrip : TenantEntity
{
    public string Number { get; set; } = null!;
    public DateOnly Date { get; set; }
    /// <summary>The SR driving the trip.</summary>
    public Guid EmployeeId { get; set; }
    public Guid SourceWarehouseId { get; set; }
    public Guid VanWarehouseId { get; set; }
    /// <summary>The SR's cash bag (a financial account).</summary>
    public Guid CashAccountId { get; set; }
    public VanTripStatus Status { get; set; } = VanTripStatus.Open;
    public string? Note { get; set; }

    // Stock documents raised by the trip
    public Guid? LoadTransferId { get; set; }
    public Guid? ReturnTransferId { get; set; }
    public Guid? DamageAdjustmentId { get; set; }
    public Guid? MissingAdjustmentId { get; set; }

    // Settlement snapshot
    public decimal SalesTotal { get; set; }
    public decimal CashInHand { get; set; }
    public decimal CashDeposited { get; set; }
    public Guid? DepositAccountId { get; set; }
    /// <summary>What stayed in the bag after the deposit.</summary>
    public decimal CashShort { get; set; }
    public decimal CommissionPercent { get; set; }
    public VanCommissionBasis? CommissionBasis { get; set; }
    public decimal CommissionBase { get; set; }
    public decimal CommissionAmount { get; set; }
    public Guid? CommissionPayId { get; set; }
    /// <summary>Value of loaded goods neither sold nor brought back, and how it was settled.</summary>
    public decimal MissingValue { get; set; }
    public VanMissingGoods? MissingMode { get; set; }
    public Guid? MissingPayId { get; set; }
    public DateTimeOffset? SettledAtUtc { get; set; }
}
