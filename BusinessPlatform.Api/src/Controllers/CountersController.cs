using System.ComponentModel.DataAnnotations;
using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Counters & shifts, behind the <c>counters</c> feature flag. The shift reads and the close
/// are own-only unless the caller has <c>Counter.Manage</c>.</summary>
[ApiController]
[Route("api/counters")]
[RequiresFeature("counters")]
public sealed class CountersController : TenantControllerBase
{
    /// <summary>
    /// The service applies own-only scoping when given canManage false.
    /// </summary>
    private readonly ICounterService _counters;
    /// <summary>
    /// Used only to look up the caller's effective permission strings.
    /// </summary>
    private readonly IPermissionEvaluator _permissions;
    private readonly ICurrentUser _user;

    public CountersController(ICounterService counters, IPermissionEvaluator permissions, ICurrentUser user)
    {
        _counters = counters;
        _permissions = permissions;
        _user = user;
    }

    // All-branches vs own-only: decided in the service via the caller's effective Counter.Manage.
    private async Task<bool> CanManageAsync(CancellationToken ct) =>
        (await _permissions.GetEffectiveStringsAsync(_user.UserId, ct)).Contains("Counter.Manage");

    /// <summary>
    /// Counter listing passes no manage flag, so any scoping here is left to the service.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await _counters.ListAsync(ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveCounter input, CancellationToken ct) =>
        ApiResults.ToOk(await _counters.CreateAsync(input, ct));

    /// <summary>
    /// The route id identifies the counter; a failed service result becomes an error response via
    /// ApiResults.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] SaveCounter input, CancellationToken ct) =>
        ApiResults.ToOk(await _counters.UpdateAsync(id, input, ct));

    /// <summary>
    /// Deletion returns no body on success.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _counters.DeleteAsync(id, ct));

    /// <summary>Open a counter's shift.</summary>
    [HttpPost("{id:guid}/shifts")]
    public async Task<IActionResult> OpenShift(Guid id, [FromBody] OpenShift input, CancellationToken ct) =>
        ApiResults.ToOk(await _counters.OpenShiftAsync(id, input, ct));

    /// <summary>List shifts (paged), optionally filtered to one counter. Own-only unless the caller has
    /// <c>Counter.Manage</c>.</summary>
    [HttpGet("shifts")]
    public async Task<IActionResult> Shifts(
        [FromQuery] Guid? counterId, [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? filter = null, CancellationToken ct = default) =>
        Ok(await _counters.ListShiftsAsync(counterId, await CanManageAsync(ct), new PageRequest(page, pageSize, null, filter), ct));

    /// <summary>The caller's open shift.</summary>
    [HttpGet("shifts/mine")]
    public async Task<IActionResult> MyShift(CancellationToken ct) => Ok(await _counters.MyOpenShiftAsync(ct));

    /// <summary>Shift report. Own-only unless <c>Counter.Manage</c>.</summary>
    [HttpGet("shifts/{shiftId:guid}")]
    public async Task<IActionResult> Report(Guid shiftId, CancellationToken ct) =>
        ApiResults.ToOk(await _counters.ReportAsync(shiftId, await CanManageAsync(ct), ct));

    /// <summary>Close a shift. Own-only unless <c>Counter.Manage</c>.</summary>
    [HttpPost("shifts/{shiftId:guid}/close")]
    public async Task<IActionResult> Close(Guid shiftId, [FromBody] CloseShift input, CancellationToken ct) =>
        ApiResults.ToOk(await _counters.CloseShiftAsync(shiftId, input, await CanManageAsync(ct), ct));
}
