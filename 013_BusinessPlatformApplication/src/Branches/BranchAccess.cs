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
}

public sealed record VanSeller(
    Guid UserId, Guid? EmployeeId, Guid? WarehouseId, Guid? CashAccountId, bool SeesAllCustomers);

public sealed record CashDrawers(
    Guid? Own, bool IsOwner, IReadOnlyCollection<Guid> Others);
