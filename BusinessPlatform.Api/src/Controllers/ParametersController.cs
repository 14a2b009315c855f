/*
 * Provides CRUD over business lookup values through ILookupService, grouped by a type string. Only
 * the two reads carry AnyMember with their reason. Create, update and delete carry no attribute of
 * their own, so only the controller's inherited rules apply to them.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Parameters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Business parameters — units, locations, categories, payment methods, etc.</summary>
[ApiController]
[Route("api/parameters")]
public sealed class ParametersController(ILookupService lookups) : TenantControllerBase
{
    [HttpGet("types")]
    [AnyMember("reference data every form needs")]
    public async Task<IActionResult> Types(CancellationToken ct)
        => Ok(await lookups.ListTypesAsync(ct));

    /// <summary>
    /// The type comes from the query string and picks which lookup group is listed.
    /// </summary>
    [HttpGet]
    [AnyMember("reference data every form needs")]

    public async Task<IActionResult> List([FromQuery] string type, CancellationToken ct)
        => Ok(await lookups.ListAsync(type, ct));

    [HttpPost]

    public async Task<IActionResult> Create([FromBody] SaveLookup input, CancellationToken ct)
        => ApiResults.ToOk(await lookups.CreateAsync(input, ct));

    [HttpPut("{id:guid}")]

    public async Task<IActionResult> Update(Guid id, [FromBody] SaveLookup input, CancellationToken ct)
        => ApiResults.ToOk(await lookups.UpdateAsync(id, input, ct));

    /// <summary>
    /// Delete answers through ToNoContent, while create and update return the saved value through
    /// ToOk.
    /// </summary>
    [HttpDelete("{id:guid}")]

    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await lookups.DeleteAsync(id, ct));
}
