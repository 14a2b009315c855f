/*
 * A fixed-asset row holding cost, salvage value, useful life, accumulated depreciation and
 * disposal or cancellation details. Two computed values are derived from these fields.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Assets;
public class FixedAsset : TenantEntity
{
    public string Number { get; set; } = default!;
    public string Name { get; set; } = default!;
    public FixedAssetCategory Category { get; set; }
    public DateOnly PurchaseDate { get; set; }
    public decimal Cost { get; set; }
    public decimal SalvageValue { get; set; }
    public int UsefulLifeMonths { get; set; }
    public decimal AccumulatedDepreciation { get; set; }
    public DateOnly? LastDepreciatedOn { get; set; }
    public FixedAssetStatus Status { get; set; } = FixedAssetStatus.Active;
    public DateOnly? DisposalDate { get; set; }
    public decimal? DisposalProceeds { get; set; }
    public string? Note { get; set; }
    // Cancel stamp set explicitly alongside the status change (not via ICancelStamped).
    public DateTimeOffset? CancelledAtUtc { get; set; }
    public string? CancelReason { get; set; }
    /// <summary>
    /// Cost minus salvage, floored at zero. A cost of 1000 with salvage of 200 gives 800; with
    /// salvage of 1200 it gives 0 rather than -200.
    /// </summary>
    public decimal DepreciableBase => Cost - SalvageValue < 0 ? 0 : Cost - SalvageValue;
    /// <summary>
    /// Subtracts only accumulated depreciation, not salvage, and is not floored. A cost of 1000
    /// with 300 depreciated gives 700.
    /// </summary>
    public decimal NetBookValue => Cost - AccumulatedDepreciation;
}
