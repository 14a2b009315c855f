/*
 * Records one courier file import for a tenant: file name and size, row counts for each stage, a
 * status, an optional error and JSON report, and a finish time.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Courier;

public class CourierImportBatch : TenantEntity
{
    public CourierProvider Courier { get; set; }
    public string FileName { get; set; } = default!;
    public int FileSizeBytes { get; set; }

    /// <summary>
    /// Each of these counters is stored on its own, and no relation between them is computed here.
    /// </summary>
    public int TotalRows { get; set; }
    public int Accepted { get; set; }
    public int Skipped { get; set; }
    public int DuplicatesInFile { get; set; }
    public int Written { get; set; }

    public CourierImportStatus Status { get; set; }
    public string? Error { get; set; }
    public string? ReportJson { get; set; }
    public DateTimeOffset? FinishedAtUtc { get; set; }

    /// <summary>
    /// Starts as an empty list of the consignment rows tied to this batch.
    /// </summary>
    public ICollection<CourierConsignment> Consignments { get; set; } = new List<CourierConsignment>();
}
