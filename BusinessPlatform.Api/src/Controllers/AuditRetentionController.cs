using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Subscriptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Audit retention policy.
/// GET under both the spec path (api/admin/platform/audit-retention) and the
/// UI path (api/admin/audit/retention); PUT under the spec path only.
/// Persisted in platform settings under the "audit.retention" key.
/// </summary>
[ApiController, Authorize]
public sealed class AuditRetentionController(IPlatformSettingsService settings) : ControllerBase
{
    [HttpGet("api/admin/platform/audit-retention"), HttpGet("api/admin/audit/retention")]
    public async Task<IActionResult> Get(CancellationToken ct) =>
        Ok(await AuditRetentionDto.LoadAsync(settings, ct));

    [HttpPut("api/admin/platform/audit-retention")]
    public async Task<IActionResult> Save([FromBody] AuditRetentionDto input, CancellationToken ct)
    {
        // Validation runs before the write, so a policy that fails Validate is never stored and
        // its message goes back as a problem response.
        var err = input.Validate();
        if (err is not null) return ApiResults.Problem(Application.Common.Error.Validation(err));
        // The response echoes the submitted input rather than reading the stored setting back.
        await settings.SetAsync("audit.retention", input.ToJson(), ct);
        return Ok(input);
    }
}
