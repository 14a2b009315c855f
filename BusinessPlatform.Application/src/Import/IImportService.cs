using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Import;

/// <summary>
/// Spreadsheet imports; rows arrive already parsed.
/// </summary>
public interface IImportService
{
    /// <summary>
    /// Parties come in with no options.
    /// </summary>
    Task<Result<ImportResult>> ImportPartiesAsync(
        IReadOnlyList<ImportPartyRow> rows, CancellationToken ct);

    /// <summary>
    /// createMissingMasters adds referenced masters that don't exist; openingDate dates opening
    /// stock.
    /// </summary>
    Task<Result<ImportResult>> ImportItemsAsync(
        IReadOnlyList<ImportItemRow> rows,
        bool createMissingMasters,
        CancellationToken ct, DateOnly? openingDate = null);

    /// <summary>Read-only price diff: snapshot every existing target item under its OPENING name,
    /// preview the file, roll back. Returns <see cref="ImportItemsPreview"/> unchanged on a
    /// clean sheet; a dry run, never a first import.</summary>
    Task<Result<ImportItemsPreview>> PreviewItemsAsync(
        IReadOnlyList<ImportItemRow> rows, CancellationToken ct);

    /// <summary>Import every combo sheet row — name, retail price, and ordered lines resolved by exact
    /// component item name. Unknown component names are skipped (per-row schema issues already blocked
    /// unless force). No opening-date / master-stub parameters: combos have no stock.</summary>
    Task<Result<ImportResult>> ImportCombosAsync(
        IReadOnlyList<ImportComboRow> rows, CancellationToken ct);
}
