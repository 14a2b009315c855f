/*
 * Exposes list, create, update and delete endpoints for accounting accounts, and only tenants with
 * the accounting feature enabled can reach them. Each action forwards to IAccountService. The list
 * result is returned directly with Ok, while the results of the write calls are mapped through
 * ApiResults helpers.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Accounting;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/accounting")]
// Accounting is an opt-in module — access requires the tenant to
// have it enabled.
[RequiresFeature("accounting")]
public sealed class AccountingController : TenantControllerBase
{
    private readonly IAccountService _accounts;

    public AccountingController(IAccountService accounts) => _accounts = accounts;

    [HttpGet("accounts")]
    public async Task<IActionResult> Accounts(CancellationToken ct)
        => Ok(await _accounts.ListAsync(ct));

    [HttpPost("accounts")]
    public async Task<IActionResult> CreateAccount([FromBody] SaveAccount input, CancellationToken ct)
        => ApiResults.ToOk(await _accounts.CreateAsync(input, ct));

    /// <summary>
    /// Because of the guid route constraint, a non-GUID id fails route matching, so that request
    /// never reaches the service.
    /// </summary>
    [HttpPut("accounts/{id:guid}")]
    public async Task<IActionResult> UpdateAccount(Guid id, [FromBody] SaveAccount input, CancellationToken ct)
        => ApiResults.ToOk(await _accounts.UpdateAsync(id, input, ct));

    /// <summary>
    /// Unlike the other write actions, delete maps its result through ToNoContent.
    /// </summary>
    [HttpDelete("accounts/{id:guid}")]
    public async Task<IActionResult> DeleteAccount(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _accounts.DeleteAsync(id, ct));
}
