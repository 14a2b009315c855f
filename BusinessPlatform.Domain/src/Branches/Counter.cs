using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Branches;

/// <summary>A POS station within a branch — the unit a till, a drawer, and a shift are tied to.</summary>
public class Counter : TenantSoftDeleteEntity
{
    /// <summary>
    /// Every counter belongs to exactly one branch.
    /// </summary>
    public Guid BranchId { get; set; }

    public string Name { get; set; } = null!;

    /// <summary>
    /// Short code that identifies the counter.
    /// </summary>
    public string Code { get; set; } = null!;

    /// <summary>The cash account posted to by every cash sale on this counter with no per-sale account override.</summary>
    public Guid CashAccountId { get; set; }

    /// <summary>
    /// Null means the counter has no warehouse of its own set.
    /// </summary>
    public Guid? WarehouseId { get; set; }

    /// <summary>
    /// When true, sales on this counter need an open shift.
    /// </summary>
    public bool RequireShift { get; set; } = true;

    public bool IsActive { get; set; } = true;
}
