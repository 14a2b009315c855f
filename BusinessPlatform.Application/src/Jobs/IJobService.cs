using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Jobs;

namespace BusinessPlatform.Application.Jobs;

/// <summary>
/// Job & case-file engine: per-client cases that accumulate the
/// buyer's disbursed expenses, closed later with a service charge for one
/// consolidated bill. Posting reuses the sales engine (an SD voucher, no
/// stock). Net balance follows the egg.
/// </summary>
public interface IJobService
{
    /// <summary>
    /// Both filters are optional; null status or null party leaves that dimension unfiltered.
    /// </summary>
    Task<PagedResult<JobListItem>> ListAsync(
        PageRequest page, JobStatus? status, Guid? partyId, CancellationToken ct);

    /// <summary>Parties with at least one job — the new-entry modal's client
    /// autocomplete.</summary>
    Task<IReadOnlyList<JobClientRow>> ClientsAsync(CancellationToken ct);

    /// <summary>Account heads already carried by at least one job line — the
    /// type-to-list suggestions for the expense table's first column (egg's
    /// <c>lhsummary</c>). Free text is still accepted, this is only help.</summary>
    Task<IReadOnlyList<string>> HeadsAsync(CancellationToken ct);

    /// <summary>
    /// One job with its lines; a missing id comes back as a failed Result.
    /// </summary>
    Task<Result<JobDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Open a new case, with any opening disbursements in one go.</summary>
    Task<Result<JobDto>> OpenAsync(OpenJob input, CancellationToken ct);

    /// <summary>Edit non-posted header fields only — the client is fixed.</summary>
    Task<Result<JobDto>> UpdateAsync(Guid id, UpdateJob input, CancellationToken ct);

    /// <summary>Record an expense on the job (posts an SD voucher).</summary>
    Task<Result<JobDto>> DisburseAsync(Guid jobId, RecordDisbursement input, CancellationToken ct);

    /// <summary>Reverse a live disbursement with an offsetting voucher.</summary>
    Task<Result<JobDto>> CancelDisbursementAsync(
        Guid jobId, Guid disbursementId, CancelDocument input, CancellationToken ct);

    /// <summary>Bill the job → ONE SalesInvoice.</summary>
    Task<Result<SalesInvoiceDto>> BillAsync(Guid jobId, CreateJobBill input, CancellationToken ct);

    /// <summary>Close with the service charge; the actual bill happens later
    /// via BillAsync.</summary>
    Task<Result<JobDto>> CloseAsync(Guid jobId, CloseJob input, CancellationToken ct);

    /// <summary>
    /// Reopens a job that was closed; billing happens only through BillAsync, so reopening lets
    /// more disbursements land before that bill.
    /// </summary>
    Task<Result<JobDto>> ReopenAsync(Guid jobId, CancellationToken ct);

    /// <summary>Owner/Manager cancellation: mark the job Cancelled.</summary>
    Task<Result<JobDto>> CancelAsync(Guid jobId, CancelDocument input, CancellationToken ct);
}
