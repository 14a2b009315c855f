using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Marketing;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// E-Learning progress. Progress is the CALLER's own — keyed to the caller's
/// own employee, verified server-side (a caller can never read or write another member's progress);
/// the team view shows every member's progress and stays manager-gated.
/// No module mount — a basic system tool, never plan-gated.
/// </summary>
[AllowWithoutSubscription]
[Route("api/learning")]
public sealed class LearningController(ILearningService learning) : TenantControllerBase
{
    /// <summary>The caller's own progress, one row per library item.</summary>
    [HttpGet("progress")]
    [AnyMember("the caller's own learning progress")]
    public async Task<IActionResult> Mine(CancellationToken ct) =>
        Ok(await learning.MineAsync(ct));

    /// <summary>One library item's progress, onto the caller's own row.</summary>
    [HttpPut("progress")]
    [AnyMember("the caller's own learning progress")]
    public async Task<IActionResult> Save([FromBody] SaveLearningInput input, CancellationToken ct) =>
        ApiResults.ToNoContent(await learning.SaveAsync(input, ct));

    /// <summary>The whole tenant's progress — the manager view.</summary>
    [HttpGet("team")]
    public async Task<IActionResult> Team(CancellationToken ct) =>
        Ok(await learning.TeamAsync(ct));
}
