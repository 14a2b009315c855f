using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Job files and their disbursements: carries, tracks and groups the money spent on a job.
/// </summary>
public sealed partial class JobService : IJobService
{
    private static readonly Error Off = Error.Forbidden(
        "Job files are switched off for this business. Turn them on in Settings.");

    private static readonly string[] DefaultHeads =
    [
        "Customs duty", "VAT / AIT at import", "Port charge",
        "Shipping line / DO", "Transport", "Labour", "Miscellaneous"
    ];

    // ===== Jobs ===================================================================

    /// <inheritdoc />
    public async Task<Result<JobDto>> CancelAsync(Guid jobId, CancelDocument input, CancellationToken ct)
    {
        // Every read, lock and write in the cancel shares this one transaction, so the job row
        // lock is held until the commit.
        return await UnitOfWork.InTransactionAsync(_db,
            token => CancelCoreAsync(jobId, input, token), ct);
    }

    /// <summary>Body of <see cref="CancelAsync"/>; runs inside one transaction via <see cref="UnitOfWork.InTransactionAsync{T}"/>.</summary>
    private async Task<Result<JobDto>> CancelCoreAsync(Guid jobId, CancelDocument input, CancellationToken ct)
    {
        // With job files switched off, cancelling is refused before any lock is taken.
        if (!await JobRules.IsOnAsync(_db, ct)) return Off;

        // Row-lock the job first, so two operators can't both cancel it, or one pay a
        // cost while the other cancels the job out from under it.
        Result<ServiceJob> loaded = await LockAndLoadAsync(jobId, ct);
        if (loaded.IsFailure) return loaded.Error;
        ServiceJob job = loaded.Value;

        // Closed and cancelled are both terminal; the message names which one so the operator
        // knows why nothing changed.
        if (job.Status is JobStatus.Closed or JobStatus.Cancelled)
            return Error.Conflict(
                $"Job {job.Number} is already {(job.Status == JobStatus.Closed ? "closed" : "cancelled")}.");

        // Costs that were actually paid are real movement of the business's money — not
        // something to unwind silently. Each one has to be cancelled individually first.
        if (await _db.JobDisbursements.AsNoTracking().AnyAsync(
                d => d.JobId == jobId && d.Status == DocumentStatus.Posted, ct))
            return Error.Conflict(
                "Costs were paid for this job. Cancel each cost first (an unbilled one can be cancelled), " +
                "then cancel the job.");

        // Same rule for the bill: once a client has been invoiced the job cannot be
        // cancelled out from under it. Void that bill first.
        if (await _db.SalesInvoices.AsNoTracking().AnyAsync(
                i => i.JobId == jobId && i.Status != DocumentStatus.Voided, ct))
            return Error.Conflict(
                "This job has a bill. Void the bill first, then cancel the job.");

        // The status changes only after both guards pass, so a refused cancel leaves the tracked
        // job untouched and nothing is saved.
        job.Status = JobStatus.Cancelled;

        // Payments tied to the job are released from it.
        foreach (var payment in await _db.Payments.Where(p => p.JobId == jobId).ToListAsync(ct))
            payment.JobId = null;

        var note = string.IsNullOrWhiteSpace(input?.Reason) ? null : input!.Reason!.Trim();
        // The reason is trimmed before the cap, so 500 counts visible characters; a blank or
        // whitespace-only reason is stored as null rather than an empty string.
        job.CancelNote = note is { Length: > 500 } ? note[..500] : note;
        return await SaveAsync(job, "This job was changed by someone else while it was being cancelled. Reload it and try again.", ct);
    }

    private async Task<Result<ServiceJob>> LockAndLoadAsync(Guid id, CancellationToken ct)
    {
        // The lock is taken before the read, so the row loaded below reflects any change committed
        // by a competing transaction that held the lock first.
        await UnitOfWork.LockDocumentAsync(_db, "job", id, ct);
        ServiceJob? job = await _db.ServiceJobs.FirstOrDefaultAsync(j => j.Id == id, ct);
        if (job is null) return Error.NotFound("Job not found.");

        // The branch check runs after the lock and load, so a job outside the user's branch is
        // refused even though it exists.
        Error? branchGuard = await _branch.GuardDocumentAsync(job.BranchId, ct);
        if (branchGuard is not null) return branchGuard.Value;

        return Result.Success(job);
    }

    private async Task<Result<JobDto>> SaveAsync(ServiceJob job, string conflict, CancellationToken ct)
    {
        // A concurrent edit surfaces as the given conflict message instead of an exception; the
        // DTO is built only after a successful save.
        Result saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, conflict, ct);
        if (saved.IsFailure) return saved.Error;
        return Result.Success(await ToDtoAsync(job, ct));
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static Error? Check(string? title, string? lc, string? bl, string? boe,
        string? containers, string? port, string? goods, decimal? assessable, string? notes)
    {
        // Limits are inclusive: exactly 200, 80, 500, 120 or 1000 characters pass. Null fields are
        // never rejected, and a null assessable value passes the sign check.
        if (title is { Length: > 200 }) return Error.Validation("Keep the title under 200 characters.");
        if (lc is { Length: > 80 } || bl is { Length: > 80 } || boe is { Length: > 80 })
            return Error.Validation("Keep the LC, B/L and bill of entry numbers under 80 characters.");
        if (containers is { Length: > 500 } || goods is { Length: > 500 })
            return Error.Validation("Keep the containers and goods description under 500 characters.");
        if (port is { Length: > 120 }) return Error.Validation("Keep the port under 120 characters.");
        if (notes is { Length: > 1000 }) return Error.Validation("Keep the notes under 1000 characters.");
        // Zero is allowed; only values below zero fail.
        if (assessable is < 0) return Error.Validation("The assessable value can't be negative.");
        return null;
    }

    // ===== Queries =================================================================

    /// <summary>Clients with jobs in scope, with what was spent on them and billed to them.</summary>
    public async Task<IReadOnlyList<JobClientRow>> ClientsAsync(CancellationToken ct)
    {
        // With job files switched off, the list is empty rather than an error.
        if (!await JobRules.IsOnAsync(_db, ct)) return [];

        // Scope it to where the employee works.
        var scope = await _branch.GetAsync(ct);
        // A scoped user sees only their own branch; an unscoped one gets null here, which the
        // filter below treats as every branch.
        Guid? branchId = scope.FilterBranchId;

        // Job ids, clients and the per-client job count all come from this one fetch.
        var jobs = await _db.ServiceJobs.AsNoTracking()
            .Where(j => !branchId.HasValue || j.BranchId == branchId.Value)
            .Select(j => new { j.Id, j.PartyId })
            .ToListAsync(ct);

        List<Guid> jobIds = jobs.Select(j => j.Id).ToList();
        // With no jobs in scope there is nothing to group, so return before the cost and bill
        // queries.
        if (jobIds.Count == 0) return [];

        List<Guid> partyIds = jobs.Select(j => j.PartyId).Distinct().ToList();

        // Job costs, grouped per client.
        var spent = (await _db.JobDisbursements.AsNoTracking()
                .Where(d => jobIds.Contains(d.JobId) && d.Status == DocumentStatus.Posted)
                .Join(_db.ServiceJobs, d => d.JobId, j => j.Id,
                    (d, j) => new { j.PartyId, d.Amount, d.BilledInvoiceId })
                .GroupBy(x => x.PartyId)
                .Select(g => new
                {
                    g.Key,
                    All = g.Sum(x => (decimal?)x.Amount) ?? 0m,
                    Unbilled = g.Where(x => x.BilledInvoiceId == null)
                                .Sum(x => (decimal?)x.Amount) ?? 0m
                })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key);

        // Job bills, grouped per client.
        var bills = (await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.JobId != null && jobIds.Contains(i.JobId.Value)
                            && i.Status != DocumentStatus.Voided)
                .Join(_db.ServiceJobs, i => i.JobId!.Value, j => j.Id,
                    (i, j) => new { j.PartyId, i.GrandTotal, Due = i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled })
                .GroupBy(x => x.PartyId)
                .Select(g => new
                {
                    g.Key,
                    Total = g.Sum(x => (decimal?)x.GrandTotal) ?? 0m,
                    Due = g.Sum(x => (decimal?)x.Due) ?? 0m
                })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key);

        // An empty id list would still query; skipping it returns no names without a round trip.
        // partyIds is never empty here since jobIds is non-empty, but the guard keeps the lookup
        // self-contained.
        Dictionary<Guid, string> names = partyIds.Count == 0
            ? []
            : await _db.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Rows are ordered by money spent but not yet billed, largest first, then by client name.
        // A client whose party row is missing still appears, named "—". Example: client A with
        // costs 1,200 of which 300 unbilled sorts above client B with 5,000 all billed.
        var rows = partyIds
            .Select(id => new JobClientRow(
                id,
                names.GetValueOrDefault(id, "—"),
                jobs.Count(j => j.PartyId == id),
                spent.TryGetValue(id, out var s) ? s.All : 0m,
                spent.TryGetValue(id, out var s2) ? s2.Unbilled : 0m,
                bills.TryGetValue(id, out var b) ? b.Total : 0m,
                bills.TryGetValue(id, out var b2) ? b2.Due : 0m))
            .OrderByDescending(r => r.SpentNotBilled)
            .ThenBy(r => r.PartyName)
            .ToList();

        return rows;
    }
}
