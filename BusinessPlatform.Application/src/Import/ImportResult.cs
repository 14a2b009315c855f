/*
 * Counts imported and failed rows with their row errors; ZeroCostStockRows defaults to zero when
 * omitted.
 */
namespace BusinessPlatform.Application.Import;

public sealed record ImportResult(
    int Imported,
    int Failed,
    IReadOnlyList<ImportRowError> Errors,
    int ZeroCostStockRows = 0);
