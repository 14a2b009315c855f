using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Branches;

/// <summary>
/// Schedule F branch masters: list, CRUD, default-branch switch, and the
/// assign-to-branch helpers for member / warehouse / financial account.
/// </summary>
public interface IBranchService
{
    Task<IReadOnlyList<BranchDto>> ListAsync(CancellationToken ct);

    Task<Result<BranchDto>> CreateAsync(SaveBranch input, CancellationToken ct);

    Task<Result<BranchDto>> UpdateAsync(Guid id, SaveBranch input, CancellationToken ct);

    Task<Result> DeleteAsync(Guid id, CancellationToken ct);

    Task<Result> SetDefaultAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// A null branchId leaves the member with no branch rather than meaning "keep the current one".
    /// </summary>
    Task<Result> AssignMemberAsync(Guid memberId, Guid? branchId, CancellationToken ct);

    Task<Result> AssignWarehouseAsync(Guid warehouseId, Guid? branchId, CancellationToken ct);

    /// <summary>
    /// As with members and warehouses, a null branchId clears the account's branch assignment.
    /// </summary>
    Task<Result> AssignAccountAsync(Guid accountId, Guid? branchId, CancellationToken ct);
}
