/*
 * Exposes the tenant's branches over HTTP at api/branches, with each action forwarding to a
 * service. List and Me carry the AnyMember marker; the other actions do not. Me calls the access
 * service, while every other action calls the branch service. Writes and assignments pass the
 * service result through ApiResults, which turns it into an OK or a no-content response.
 */
using BusinessPlatform.Application.Branches;
using Microsoft.AspNetCore.Mvc;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Branches: the tenant's sub-locations, the caller's branch scope, and manual assignment of
/// members, warehouses and accounts to a branch.</summary>
[ApiController]
[Route("api/branches")]
public sealed class BranchesController : TenantControllerBase
{
    /// <summary>
    /// Backs List, the create, update, delete and default actions, and the three assignment
    /// actions.
    /// </summary>
    private readonly IBranchService _branches;
    /// <summary>
    /// Only Me uses this.
    /// </summary>
    private readonly IBranchAccess _access;

    public BranchesController(IBranchService branches, IBranchAccess access)
    {
        _branches = branches;
        _access = access;
    }

    // List/Me are reference data, so any member may read them.
    [HttpGet]
    [AnyMember("branch list for the switcher and pickers (reference data)")]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await _branches.ListAsync(ct));

    /// <summary>
    /// Unlike List, Me returns what the access service reports rather than the branch service's
    /// list.
    /// </summary>
    [HttpGet("me")]
    [AnyMember("branch list for the switcher and pickers (reference data)")]
    public async Task<IActionResult> Me(CancellationToken ct) => Ok(await _access.GetAsync(ct));

    /// <summary>
    /// From here down, no action has the AnyMember marker that List and Me carry.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveBranch input, CancellationToken ct) =>
        ApiResults.ToOk(await _branches.CreateAsync(input, ct));

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] SaveBranch input, CancellationToken ct) =>
        ApiResults.ToOk(await _branches.UpdateAsync(id, input, ct));

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _branches.DeleteAsync(id, ct));

    /// <summary>Makes the branch the tenant default.</summary>
    [HttpPost("{id:guid}/default")]
    public async Task<IActionResult> SetDefault(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _branches.SetDefaultAsync(id, ct));

    /// <summary>Manual assign — points a member at a branch by hand.</summary>
    [HttpPut("members/{memberId:guid}")]
    public async Task<IActionResult> AssignMember(Guid memberId, [FromBody] AssignBranch input, CancellationToken ct) =>
        ApiResults.ToNoContent(await _branches.AssignMemberAsync(memberId, input.BranchId, ct));

    /// <summary>
    /// Same pattern as AssignMember: the route id and the body's BranchId go unchanged to the
    /// service.
    /// </summary>
    [HttpPut("warehouses/{warehouseId:guid}")]
    public async Task<IActionResult> AssignWarehouse(Guid warehouseId, [FromBody] AssignBranch input, CancellationToken ct) =>
        ApiResults.ToNoContent(await _branches.AssignWarehouseAsync(warehouseId, input.BranchId, ct));

    /// <summary>
    /// Mirrors the warehouse assignment, but targets an account id.
    /// </summary>
    [HttpPut("accounts/{accountId:guid}")]
    public async Task<IActionResult> AssignAccount(Guid accountId, [FromBody] AssignBranch input, CancellationToken ct) =>
        ApiResults.ToNoContent(await _branches.AssignAccountAsync(accountId, input.BranchId, ct));
}

/// <summary>
/// Shared body for all three assignment actions. BranchId is nullable, and the controller hands it
/// on without any check.
/// </summary>
public sealed record AssignBranch(Guid? BranchId);
