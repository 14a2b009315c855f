/*
 * Records one claim made under a hardware warranty, with its status, the problem, the resolution,
 * the repair cost and the time it was resolved.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Hardware;

public class HardwareWarrantyClaim : AuditableEntity
{
    public Guid WarrantyId { get; set; }
    public HardwareWarranty Warranty { get; set; } = default!;
    public HardwareClaimStatus Status { get; set; }
    public string Problem { get; set; } = default!;
    public string? Resolution { get; set; }
    public decimal RepairCost { get; set; }
    /// <summary>
    /// ResolvedAtUtc stays null while the claim is unresolved.
    /// </summary>
    public DateTimeOffset? ResolvedAtUtc { get; set; }
}
