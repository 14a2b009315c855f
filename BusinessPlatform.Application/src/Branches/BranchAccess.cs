namespace BusinessPlatform.Application.Branches;

/// <summary>
/// Pinned and filter branch are separate nullable values; null means no branch is set for that
/// slot, and van and drawer data default to null when not given.
/// </summary>
public sealed record BranchAccess(
    Guid? PinnedBranchId, Guid? FilterBranchId,
    VanSeller? Van = null, CashDrawers? Drawers = null)
{
    public bool IsVanSeller => Van is not null;
    public bool IsPinned => PinnedBranchId is not null;
}

public sealed record VanSeller(
    Guid UserId, Guid? EmployeeId, Guid? WarehouseId, Guid? CashAccountId, bool SeesAllCustomers);

public sealed record CashDrawers(
    Guid? Own, bool IsOwner, IReadOnlyCollection<Guid> Others)
{
    /// <summary>A user with a drawer of their own takes cash only into it.</summary>
    public bool Locked => Own is not null;
}
