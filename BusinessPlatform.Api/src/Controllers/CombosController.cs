/*
 * Manages saved combo offers under api/combos behind the combo feature gate, forwarding every call
 * to IComboService: the list returns through Ok, a single lookup and the save actions through
 * ApiResults.ToOk, and delete through ApiResults.ToNoContent.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Catalog;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Combos &amp; package programmes — saved offers. Feature key: combo.
/// </summary>
[ApiController]
[Route("api/combos")]
[RequiresFeature("combo")]
public sealed class CombosController : TenantControllerBase
{
    private readonly IComboService _combos;
    public CombosController(IComboService combos) { _combos = combos; }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
        => Ok(await _combos.ListAsync(ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _combos.GetAsync(id, ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveCombo input, CancellationToken ct)
        => ApiResults.ToOk(await _combos.CreateAsync(input, ct));

    /// <summary>
    /// Create and update accept the same SaveCombo body; only update names its target, through the
    /// route id.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] SaveCombo input, CancellationToken ct)
        => ApiResults.ToOk(await _combos.UpdateAsync(id, input, ct));

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _combos.DeleteAsync(id, ct));
}
