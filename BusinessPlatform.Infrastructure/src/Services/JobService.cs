using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Jobs — open a shipment file, record the money spent on it, bill the person you spent
/// it for, close it. Nothing is here on a business that has not switched it on.
///
/// <para>Tenant and branch are scoped by the global query filters, so no service
/// re-checks them.</para>
/// </summary>
public sealed partial class JobService(
    AppDbContext db,
    INumberingService numbering,
    IJournalService journal,
    IBranchAccess branch,
    ISalesService sales) : IJobService
{
    private readonly AppDbContext _db = db;
    private readonly IBranchAccess _branch = branch;

    private const int HeadMax = 60;

    // ── Jobs ───────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<string>> HeadsAsync(CancellationToken ct)
    {
        // Most-used descriptions first.
        var used = await db.JobDisbursements.AsNoTracking()
            .GroupBy(d => d.Head)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(40)
            .ToListAsync(ct);

        // The defaults first, then your own words — so a brand new reimbursement
        // account is never empty.
        return DefaultHeads.Concat(used)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<Result<JobDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // The row is read first and the branch checked afterwards, so out-of-scope and missing ids
        // give the same answer.
        var job = await db.ServiceJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == id, ct);
        // Not found and out of scope read the same — no ID is confirmed to exist.
        if (job is null || await branch.GuardDocumentAsync(job.BranchId, ct) is not null)
            return Error.NotFound("Job not found.");

        return Result.Success(await ToDtoAsync(job, ct));
    }

    // ── Writes ─────────────────────────────────────────────────────────────

    public Task<Result<JobDto>> OpenAsync(OpenJob input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => OpenCoreAsync(input, token), ct);

    private async Task<Result<JobDto>> OpenCoreAsync(OpenJob input, CancellationToken ct)
    {
        if (!await JobRules.IsOnAsync(db, ct)) return Off;

        if (Check(input.Title, input.LcNo, input.BlNo, input.BillOfEntryNo, input.ContainerNos,
                  input.Port, input.GoodsDescription, input.AssessableValue, input.Notes) is { } bad) return bad;

        // Whoever pays on the job is an ordinary sales-side person — the same records the
        // Clients register offers.
        var party = await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == input.PartyId, ct);
        if (party is null) return Error.NotFound("Client not found.");

        // The number is minted per branch.
        var branchId = (await branch.GetAsync(ct)).PinnedBranchId ?? await branch.DefaultBranchIdAsync(ct);

        var now = DateTimeOffset.UtcNow;

        // The date is today by the business's clock, not sent by the page.
        var (bookClosedThrough, businessNow) = await BusinessClock.TodayAsync(db, ct);
        // The job is dated by the business clock's first value, not by the time the request
        // arrived.
        var today = bookClosedThrough;
        // Numbering runs inside the open transaction, so a failed save does not leave a
        // half-recorded job.
        var number = await numbering.NextAsync("JOB", today, ct);

        var row = new ServiceJob
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            OpenedOn = today,
            Number = number,
            PartyId = party.Id,
            Title = input.Title?.Trim() ?? "",
            LcNo = Clean(input.LcNo),
            BlNo = Clean(input.BlNo),
            BillOfEntryNo = Clean(input.BillOfEntryNo),
            ContainerNos = Clean(input.ContainerNos),
            Port = Clean(input.Port),
            GoodsDescription = Clean(input.GoodsDescription),
            AssessableValue = input.AssessableValue is null
                ? null
                : decimal.Round(input.AssessableValue.Value, 2, MidpointRounding.AwayFromZero),
            Notes = Clean(input.Notes),
            Status = JobStatus.Open,
            CreatedAtUtc = now,
        };

        db.ServiceJobs.Add(row);

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(
            db, "Another change was saved just before this one. Reload and try again.", ct);
        if (saved.IsFailure) return saved.Error;

        return Result.Success(await ToDtoAsync(row, ct));
    }

    public Task<Result<JobDto>> UpdateAsync(Guid id, UpdateJob input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => UpdateCoreAsync(id, input, token), ct);

    private async Task<Result<JobDto>> UpdateCoreAsync(Guid id, UpdateJob input, CancellationToken ct)
    {
        if (!await JobRules.IsOnAsync(db, ct)) return Off;

        if (Check(input.Title, input.LcNo, input.BlNo, input.BillOfEntryNo, input.ContainerNos,
                  input.Port, input.GoodsDescription, input.AssessableValue, input.Notes) is { } bad) return bad;

        // Only an open job is edited. A closed one keeps exactly what it was filed with;
        // a cancelled one is a mistake reversed in full.
        var load = await LockAndLoadAsync(id, ct);
        if (load.IsFailure) return load.Error;
        var job = load.Value;

        // Status is not written here, so an update cannot change it.
        if (job.Status is JobStatus.Closed or JobStatus.Cancelled)
            return Result.Failure<JobDto>(Error.Conflict(
                $"Job {job.Number} is {(job.Status == JobStatus.Closed ? "closed" : "cancelled")}, so it can't be edited. Reopen it first."));

        // A null title is stored as an empty string, not null.
        job.Title = input.Title?.Trim() ?? "";
        job.LcNo = Clean(input.LcNo);
        job.BlNo = Clean(input.BlNo);
        job.BillOfEntryNo = Clean(input.BillOfEntryNo);
        job.ContainerNos = Clean(input.ContainerNos);
        job.Port = Clean(input.Port);
        job.GoodsDescription = Clean(input.GoodsDescription);
        job.AssessableValue = input.AssessableValue is null
            ? null
            : decimal.Round(input.AssessableValue.Value, 2, MidpointRounding.AwayFromZero);
        job.Notes = Clean(input.Notes);

        var saved = await SaveAsync(job,
            "This job was changed by someone else while it was being saved. Reload it and try again.", ct);
        return saved;
    }

    public Task<Result<JobDto>> DisburseAsync(
        Guid jobId, RecordDisbursement input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(
            db, token => DisburseCoreAsync(jobId, input, token), ct);

    private async Task<Result<JobDto>> DisburseCoreAsync(Guid jobId, RecordDisbursement input, CancellationToken ct)
    {
        if (!await JobRules.IsOnAsync(db, ct)) return Off;

        var head = input.Head?.Trim();
        if (string.IsNullOrEmpty(head)) return Error.Validation("Say what the money was spent on.");
        if (head.Length > HeadMax) return Error.Validation($"Keep the description under {HeadMax} characters.");
        var amount = decimal.Round(input.Amount, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0) return Error.Validation("The amount must be more than zero.");
        if (input.VoucherNo is { Length: > 80 }) return Error.Validation("Keep the voucher number under 80 characters.");
        if (input.Note is { Length: > 1000 }) return Error.Validation("Keep the note under 1000 characters.");

        // The job row is locked first, so a cost can't land on a job being closed or cancelled
        // at the same moment.
        var load = await LockAndLoadAsync(jobId, ct);
        if (load.IsFailure) return load.Error;
        var job = load.Value;

        if (job.Status is JobStatus.Closed or JobStatus.Cancelled)
            return Error.Conflict($"Job {job.Number} is {(job.Status == JobStatus.Closed ? "closed. Reopen it first" : "cancelled")}.");

        // A retried request with the same client reference records nothing twice.
        if (input.ClientRef is { } clientRef
            && await db.JobDisbursements.AsNoTracking().AnyAsync(d => d.ClientRef == clientRef, ct))
            return Result.Success(await ToDtoAsync(job, ct));

        if (await branch.GuardDrawerAsync(input.FinancialAccountId, ct) is { } drawer) return drawer;
        var account = await db.FinancialAccounts
            .FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
        if (account is null) return Error.Validation("The account the money was paid from was not found.");

        // The cost is posted in the job's branch.
        branch.PostingBranchId = job.BranchId;
        var number = await numbering.NextAsync("SD", input.Date, ct);

        var cost = new JobDisbursement
        {
            Id = Guid.NewGuid(),
            Number = number,
            JobId = job.Id,
            PartyId = job.PartyId,
            BranchId = job.BranchId,
            Date = input.Date,
            Head = head,
            Amount = amount,
            FinancialAccountId = account.Id,
            VoucherNo = Clean(input.VoucherNo),
            Note = Clean(input.Note),
            ClientRef = input.ClientRef,
            Status = DocumentStatus.Posted,
        };
        db.JobDisbursements.Add(cost);

        // Paying the cost out lowers the account's balance; the client owes it back until billed.
        account.CurrentBalance -= amount;
        var reimbursable = await journal.EnsureControlAccountAsync(ControlAccountType.ReimbursableFromClients,
            "1270", "Reimbursable from Clients", AccountType.Asset, NormalBalance.Debit, ct);
        var posted = await journal.PostAsync(cost.Date, JournalSource.Auto, null, cost.Id,
            "Job disbursement " + cost.Number + " — " + job.Number,
            [
                new JournalLineInput(reimbursable, amount, 0, job.PartyId, head),
                new JournalLineInput(account.LedgerAccountId, 0, amount, null, "Paid on job " + job.Number),
            ], ct);
        if (posted.IsFailure) return posted.Error;

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(
            db, "This job was changed by someone else while the cost was being saved. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;

        return Result.Success(await ToDtoAsync(job, ct));
    }

    public Task<Result<JobDto>> CancelDisbursementAsync(
        Guid jobId, Guid disbursementId, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CancelDisbursementCoreAsync(jobId, disbursementId, input, token), ct);

    private async Task<Result<JobDto>> CancelDisbursementCoreAsync(
        Guid jobId, Guid disbursementId, CancelDocument input, CancellationToken ct)
    {
        if (!await JobRules.IsOnAsync(db, ct)) return Off;

        // The job row is locked before the cost is read, so two cancels of costs on the same job
        // run one after the other and the already-cancelled check below sees the first one's
        // result.
        var load = await LockAndLoadAsync(jobId, ct);
        if (load.IsFailure) return load.Error;
        var job = load.Value;

        // Matching on both ids means a cost id from another job reads as not found here.
        var cost = await db.JobDisbursements
            .FirstOrDefaultAsync(d => d.Id == disbursementId && d.JobId == jobId, ct);
        if (cost is null) return Error.NotFound("That cost was not found on this job.");

        if (cost.Status == DocumentStatus.Cancelled)
            return Error.Conflict("This cost is already cancelled.");

        // A billed cost sits on a sales invoice as a line, so cancelling it here would
        // leave that invoice charging for it. The bill is voided first.
        if (cost.BilledInvoiceId is { } billed)
        {
            var invoiceNumber = await db.SalesInvoices.AsNoTracking()
                .Where(i => i.Id == billed).Select(i => i.Number).FirstOrDefaultAsync(ct);
            return Error.Conflict($"This cost is already billed on {invoiceNumber}. Void that bill first, then cancel the cost.");
        }

        // A closed job is a finished file: reopen it before unwinding a cost that is on it.
        if (job.Status is JobStatus.Closed or JobStatus.Cancelled)
            return Error.Conflict($"Job {job.Number} is {(job.Status == JobStatus.Closed ? "closed. Reopen it" : "cancelled")} first.");

        // A cost outside the change window is refused before anything is touched, so no balance or
        // journal change is staged for it.
        if (await ChangeWindow.CheckAsync(db, cost.Date, cost.CreatedAtUtc,
                $"cost {cost.Number}", "cancelled", ct) is { } closed)
            return closed;

        // The reversal is posted in the cost's branch.
        branch.PostingBranchId = cost.BranchId;

        var (todayClosedThrough, _) = await BusinessClock.TodayAsync(db, ct);
        // The reversal date can differ from the cost's own date. It is worked out from the books
        // lock for this business and account, so a cost dated inside a locked period unwinds on a
        // later date.
        var dateToUse = await BooksLock.CancelDateAsync(db,
            cost.BusinessId, cost.FinancialAccountId, cost.Date, cost.CreatedAtUtc, todayClosedThrough, ct);

        // The account the money was paid out of, to be paid back into. Read with the
        // filter off because this owner is checked by hand.
        var account = await db.FinancialAccounts.IgnoreQueryFilters()
            .FirstOrDefaultAsync(a => a.Id == cost.FinancialAccountId && a.BusinessId == cost.BusinessId, ct);
        if (account is null)
            return Error.Validation("The account this cost was paid from no longer exists.");

        // Paying the cost out lowered the account's balance; cancelling the cost restores it.
        account.CurrentBalance += cost.Amount;

        var reason = string.IsNullOrWhiteSpace(input?.Reason) ? null : input!.Reason!.Trim();

        // The journal unwinds on its own date. Recorded in the same SaveChanges below, so
        // the reversal and the account movement cannot be saved one without the other.
        var reversed = await journal.ReverseBySourceIdAsync(cost.Id,
            "Job disbursement ", dateToUse,
            "Cancelled " + cost.Number + (reason is null ? "" : " — " + reason), ct);
        if (reversed.IsFailure) return reversed.Error;

        cost.Status = DocumentStatus.Cancelled;
        // The note is cut to its first 500 characters; a blank or whitespace-only reason is stored
        // as null, not as an empty string.
        cost.CancelNote = reason is { Length: > 500 } long_ ? long_[..500] : reason;

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(
            db, "This cost was changed by someone else while it was being cancelled, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;

        return Result.Success(await ToDtoAsync(job, ct));
    }

    public Task<Result<SalesInvoiceDto>> BillAsync(
        Guid jobId, CreateJobBill input, CancellationToken ct) =>
        sales.CreateJobBillAsync(jobId, input, ct);

    public Task<Result<JobDto>> CloseAsync(Guid jobId, CloseJob input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => CloseCoreAsync(jobId, input, token), ct);

    private async Task<Result<JobDto>> CloseCoreAsync(Guid jobId, CloseJob input, CancellationToken ct)
    {
        if (!await JobRules.IsOnAsync(db, ct)) return Off;

        var load = await LockAndLoadAsync(jobId, ct);
        if (load.IsFailure) return load.Error;
        var job = load.Value;

        // Billed is closable as well as Open; billing does not end the file.
        if (job.Status is not (JobStatus.Open or JobStatus.Billed))
            return Result.Failure<JobDto>(Error.Conflict(
                $"Job {job.Number} is already {(job.Status == JobStatus.Closed ? "closed" : "cancelled")}."));

        // Do not close a job over money that was paid out and was never billed. Billing
        // it, or cancelling the cost, is the way through.
        var unbilled = await db.JobDisbursements.AsNoTracking()
            .Where(d => d.JobId == jobId && d.Status == DocumentStatus.Posted && d.BilledInvoiceId == null)
            .SumAsync(d => (decimal?)d.Amount, ct) ?? 0;
        // Only posted, unbilled costs count. Cancelled costs and costs already on a bill never
        // block closing, and a job with no costs closes straight away.
        if (unbilled > 0)
            return Result.Failure<JobDto>(Error.Conflict(
                $"{unbilled:#,0.##} was paid for the client and is not billed yet. Bill it, or cancel the cost, before closing {job.Number}."));

        job.Status = JobStatus.Closed;
        // Only the business date is kept; the second value from the clock is not used here.
        job.ClosedOn = (await BusinessClock.TodayAsync(db, ct)).Item1;

        if (!string.IsNullOrWhiteSpace(input?.Note))
        {
            // Each close appends to the notes with a " · " separator rather than replacing them.
            // For example, notes "Urgent" and note "Done" give "Urgent · Closed: Done". The result
            // is cut to 1000 characters, so on a long history the newest text is what gets lost.
            var line = (job.Notes is null ? "" : job.Notes + " · ") + "Closed: " + input!.Note!.Trim();
            job.Notes = line.Length > 1000 ? line[..1000] : line;
        }

        return await SaveAsync(job,
            "This job was changed by someone else while it was being closed. Reload it and try again.", ct);
    }

    public Task<Result<JobDto>> ReopenAsync(Guid jobId, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(db, token => ReopenCoreAsync(jobId, token), ct);

    private async Task<Result<JobDto>> ReopenCoreAsync(Guid jobId, CancellationToken ct)
    {
        if (!await JobRules.IsOnAsync(db, ct)) return Off;

        var load = await LockAndLoadAsync(jobId, ct);
        if (load.IsFailure) return load.Error;
        var job = load.Value;

        if (job.Status != JobStatus.Closed)
            return Result.Failure<JobDto>(Error.Conflict($"Job {job.Number} is not closed."));

        // Reopening returns the job to Billed if it was ever billed, Open otherwise — a
        // closed-but-billed job should not read as though it had never been invoiced.
        var billed = await db.SalesInvoices.AsNoTracking()
            .AnyAsync(i => i.JobId == jobId && i.Status != DocumentStatus.Cancelled, ct);

        job.Status = billed ? JobStatus.Billed : JobStatus.Open;
        job.ClosedOn = null;

        return await SaveAsync(job,
            "This job was changed by someone else while it was being reopened. Reload it and try again.", ct);
    }
}
