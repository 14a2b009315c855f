using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Import;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/import")]
// Bulk-import migration tool (parties/items/combos) — gated by the coarse feature
// kill-switch (a company without `import_data` gets `plan.feature_required`). The
// per-scope `*.import` permission is still required (seeded parallel to `reports.view`,
// mirroring the reports pattern). Button-level gating — not tab/page visibility.
[RequiresFeature("import_data")]
public sealed class ImportController(IImportService import) : TenantControllerBase
{
    /// <summary>
    /// A null body is turned into an empty list, so the service always gets a list and an empty
    /// import is a no-op rather than a 400.
    /// </summary>
    [HttpPost("parties")]
    public async Task<IActionResult> ImportParties([FromBody] IReadOnlyList<ImportPartyRow> rows,
        CancellationToken ct)
        => (await import.ImportPartiesAsync(rows ?? [], ct)).ToOk();

    /// <summary>
    /// With no body or no flag, missing masters are created by default (true); send false to make
    /// unknown masters fail instead.
    /// </summary>
    [HttpPost("items")]
    public async Task<IActionResult> ImportItems([FromBody] ImportItemsRequest input, CancellationToken ct)
        => (await import.ImportItemsAsync(input?.Rows ?? [], input?.CreateMissingMasters ?? true, ct,
            input?.OpeningDate)).ToOk();

    [HttpPost("combos")]
    public async Task<IActionResult> ImportCombos([FromBody] IReadOnlyList<ImportComboRow> rows,
        CancellationToken ct)
        => (await import.ImportCombosAsync(rows ?? [], ct)).ToOk();

    // Upload/preview only — resolve exact existing item matches without creating anything.
    [HttpPost("items/preview")]
    public async Task<IActionResult> PreviewItems([FromBody] IReadOnlyList<ImportItemRow> rows,
        CancellationToken ct)
        => (await import.PreviewItemsAsync(rows ?? [], ct)).ToOk();
}
