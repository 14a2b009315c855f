using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Branches;

/// <summary>The user's branch set and current viewing scope, service-level —
/// handlers that operate on a document route its branch header through this
/// service. The main branch is the default.</summary>
public interface IBranchAccess
{
    /// <summary>
    /// Returns the user's allowed branches and the current scope.
    /// </summary>
    Task<BranchAccess> GetAsync(CancellationToken ct);

    /// <summary>Switch the viewing scope (null = All branches).</summary>
    Task UseScopeAsync(Guid? branchId, CancellationToken ct);

    /// <summary>Validate a document's branch header against the current scope: a
    /// document handler checks its doc's branch before mutating.</summary>
    Task<Error?> GuardDocumentAsync(Guid? documentBranchId, CancellationToken ct);

    /// <summary>The drawer-scope check shared by every handler that uses a
    /// drawer account: the account's branch must be the current scope.</summary>
    Task<Error?> GuardDrawerAsync(Guid? accountId, CancellationToken ct);

    /// <summary>The user's default branch.</summary>
    Task<Guid> DefaultBranchIdAsync(CancellationToken ct);

    /// <summary>The scope's branch for a WAREHOUSE the handler resolved or
    /// created, optionally through a shared input (<paramref name="sharedIn"/>).</summary>
    Task<Result<Guid>> ForWarehouseAsync(Guid warehouseId, CancellationToken ct,
        Guid? sharedIn = null);

    /// <summary>The scope's default warehouse for a branch, if it has one.</summary>
    Task<Guid?> DefaultWarehouseIdAsync(Guid? branchId, CancellationToken ct);

    /// <summary>The branch owning a money account (drawer attribution).</summary>
    Task<Result<Guid>> ForAccountAsync(Guid accountId, CancellationToken ct);

    /// <summary>Resolve the warehouse a posting goes to, from the optionally
    /// <paramref name="requested"/> one and the current scope.</summary>
    Task<Result<Guid>> ResolvePostingWarehouseAsync(Guid? requested, CancellationToken ct);

    /// <summary>The branch to stamp on a header posted through a money
    /// account.</summary>
    Task<Result<Guid>> PostThroughAccountAsync(Guid accountId, CancellationToken ct);

    /// <summary>The scope to stamp when a handler creates a document: the
    /// current scope, else the user's default branch.</summary>
    Task<Guid> CurrentOrDefaultAsync(CancellationToken ct);

    /// <summary>Per-COMMAND posting branch: when non-null, the owning handler
    /// stamps the header's BranchId from this value instead of the current
    /// scope. Scoped per request.</summary>
    Guid? PostingBranchId { get; set; }
}
