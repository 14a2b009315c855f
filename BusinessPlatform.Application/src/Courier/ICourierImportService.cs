using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Courier;

/// <summary>History-import orchestration. Parsing and wire shapes live elsewhere.</summary>
public interface ICourierImportService
{
    /// <summary>
    /// Start a batch and return the id the client streams chunks under.
    /// </summary>
    Task<Result<CourierImportBatchDto>> StartAsync(StartCourierImport input, CancellationToken ct);

    /// <summary>Ingest one parsed chunk into the batch.</summary>
    Task<Result<CourierChunkResult>> IngestChunkAsync(Guid batchId, IReadOnlyList<CourierRowInput> rows, CancellationToken ct);

    /// <summary>Finish the batch.</summary>
    Task<Result<CourierFinishResult>> FinishAsync(Guid batchId, FinishCourierImport input, CancellationToken ct);

    /// <summary>Abort a running batch.</summary>
    Task<Result> AbortAsync(Guid batchId, AbortCourierImport input, CancellationToken ct);

    /// <summary>
    /// take caps how many batches are returned, keeping the list bounded.
    /// </summary>
    Task<IReadOnlyList<CourierImportBatchDto>> ListBatchesAsync(int take, CancellationToken ct);

    /// <summary>
    /// Delete one batch along with its parcels.
    /// </summary>
    Task<Result> DeleteBatchAsync(Guid batchId, CancellationToken ct);

    /// <summary>
    /// Delete <i>every</i> batch along with all their parcels and courier-buyer
    /// links.
    /// </summary>
    Task<Result<WipeCourierDataResult>> WipeAsync(CancellationToken ct);
}
