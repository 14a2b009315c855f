using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Jobs;

/// <summary>
/// A service job — a container for the whole working period of one unit of
/// work: clearance of one LC (for forwarders: one shipment booking),
/// port-charge maintenance, container delivery, f/l + unloading… Income and
/// costs hang off it (<see cref="JobDisbursement"/> for the per-job
/// disbursement ledger).
///
/// Numbering: <c>JOB-YYYYMM-NNNN</c>, a per-month counter.
///
/// BL / Bill-of-Entry identifiers live as PLAIN columns here.
/// </summary>
public class ServiceJob : TenantEntity
{
    /// <summary>
    /// Shaped JOB-YYYYMM-NNNN, e.g. JOB-202606-0007 for the seventh job opened in that month; the
    /// counter restarts each month.
    /// </summary>
    public string Number { get; set; } = null!;

    /// <summary>Optional job headline; defaults to the Number on the reader side.</summary>
    public string Title { get; set; } = "";

    /// <summary>The customer (consignee/buyer).</summary>
    public Guid PartyId { get; set; }

    /// <summary>
    /// Null when the job is not tied to a branch.
    /// </summary>
    public Guid? BranchId { get; set; }

    /// <summary>Business date the job opened.</summary>
    public DateOnly OpenedOn { get; set; }

    /// <summary>LC number, when the job is a clearance of one LC (may carry
    /// a leading apostrophe).</summary>
    public string? LcNo { get; set; }

    /// <summary>Bill of Lading number.</summary>
    public string? BlNo { get; set; }

    /// <summary>Customs Bill-of-Entry number.</summary>
    public string? BillOfEntryNo { get; set; }

    /// <summary>Container number(s) — comma-separated.</summary>
    public string? ContainerNos { get; set; }

    /// <summary>Port (free text).</summary>
    public string? Port { get; set; }

    /// <summary>What was cleared (e.g. "garment accessories").</summary>
    public string? GoodsDescription { get; set; }

    /// <summary>Assessable (customs) value.</summary>
    public decimal? AssessableValue { get; set; }

    /// <summary>Free-form job notes.</summary>
    public string? Notes { get; set; }

    /// <summary>Cross-device idempotency key.</summary>
    public Guid? ClientRef { get; set; }

    /// <summary>Business date the job was closed (service close/cancel).</summary>
    public DateOnly? ClosedOn { get; set; }

    /// <summary>Cancel reason (required on the service cancel path).</summary>
    public string? CancelNote { get; set; }

    /// <summary>
    /// Job lifecycle (<see cref="JobStatus"/>): a CONTAINER lifecycle, not a
    /// posting lifecycle — income is posted against a reserved
    /// <see cref="Number"/>, decoupling posting docs from job closure.
    /// </summary>
    public JobStatus Status { get; set; } = JobStatus.Open;
}
