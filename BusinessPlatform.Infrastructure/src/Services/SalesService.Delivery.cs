using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    // -------------------- deliver / return an undelivered parcel -----------

    /// <summary>
    /// A legacy parcel may carry no dispatch detail, or detail that can't be read; either is treated as nothing sent.
    /// </summary>
    internal static ChallanDispatch? ReadDispatch(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only malformed JSON is swallowed here; any other exception still propagates.
        try { return JsonSerializer.Deserialize<ChallanDispatch>(json, DispatchJsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Marking delivered on a pending bill is its entire accounting event — without it the stock posted here stays queued in Sales Awaiting Delivery forever.
    /// </summary>
    public async Task<Result<SalesInvoiceDto>> MarkDeliveredAsync(Guid id, MarkDelivered input, CancellationToken ct)
    {
        if (input.CollectedAmount < 0) return Error.Validation("The amount collected can't be negative.");
        // Amounts of half a paisa or less count as nothing collected, so no account is required
        // for them.
        if (input.CollectedAmount > 0.005m && input.CollectedAccountId == null)
            return Error.Validation("Select the account the collected money went into.");

        // The delivery runs in its own transaction; the collection is recorded only after it has committed
        var delivery = await UnitOfWork.InTransactionAsync(_db, token => DeliverCoreAsync(id, input, token), ct);
        // When the delivery fails, nothing has been committed, and the collection is never
        // attempted.
        if (delivery.IsFailure) return delivery.Error;
        var delivered = delivery.Value;

        // The collection takes its own path — the money account, the branch, the receipt number and the due-date rules are all decided there
        if (delivered is not null && delivered.Collect > 0.005m && input.CollectedAccountId is { } accountId)
        {
            var receipt = await _payments.CreateAsync(new CreatePayment(
                PaymentDirection.In, accountId, input.CollectedMethod, delivered.On, delivered.Collect,
                PartyId: delivered.PartyId, Note: "Collected on delivery — " + delivered.Number,
                Allocations: [new PaymentAllocationInput(AllocationTargetType.SalesInvoice, id, delivered.Collect)]), ct);
            // The delivery above has already committed, so a failed collection is reported as a conflict rather than passed off as a success.
            // The bill itself stays open and uncollected until the receipt lands.
            if (receipt.IsFailure)
                return Error.Conflict(
                    "Marked delivered, but the collection couldn't be recorded: " + receipt.Error.Message + " Record it from Payments.");
        }
        return await GetAsync(id, ct);
    }

    private async Task<Result<DeliveredSale?>> DeliverCoreAsync(Guid id, MarkDelivered input, CancellationToken ct)
    {
        // Serialised with a return or another delivery of the same parcel, so the stage read below is current
        await UnitOfWork.LockDocumentAsync(_db, "sale-delivery", id, ct);
        var inv = await _db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (inv is null) return Error.NotFound("Invoice not found.");
        if (await _branch.GuardDocumentAsync(inv.BranchId, ct) is { } denied) return denied; // a branch operator delivers only their own branch's parcels

        if (inv.DeliveryStage is null) return Error.Validation("This sale wasn't sent out for delivery.");
        if (inv.DeliveryStage == DeliveryStage.Delivered)
            return Result.Success<DeliveredSale?>(new DeliveredSale(inv.Number, inv.PartyId, inv.DeliveredOn ?? inv.Date, 0m));
        // A returned or cancelled parcel must not be delivered, whatever the stage says — a cancelled bill never left its queued goods
        if (!inv.AwaitingDelivery || inv.Status == DocumentStatus.Cancelled) return Error.Conflict("This parcel was returned or the sale was cancelled, so it can't be marked delivered.");

        // Without a date, the business's own calendar day is used rather than the server clock.
        var on = input.Date ?? (await BusinessClock.TodayAsync(_db, ct)).Date;
        if (on < inv.Date) return Error.Validation("The delivery date can't be before the bill's date.");
        // The cap belongs here as well as on the client, since this endpoint can be called directly
        if (input.CollectedAmount > inv.OpenDue + 0.005m)
            return Error.Validation("More was collected than this bill still owes.");

        // The delivery journal reposts the original stock journal so the entry matches what was held in the queue
        _branch.PostingBranchId = inv.BranchId;
        // A missing held journal is read as an empty list, so a delivery still moves the stage
        // even when there is nothing to repost.
        var held = string.IsNullOrEmpty(inv.DeferredPosting)
            ? []
            : JsonSerializer.Deserialize<List<HeldLine>>(inv.DeferredPosting) ?? [];
        var lines = new List<JournalLineInput>(held.Count + 2);
        foreach (var h in held)
        {
            var account = await HeldAccountAsync(h.Control, ct);
            lines.Add(new JournalLineInput(account, h.Debit, h.Credit, Memo: h.Memo));
        }
        var (earned, cost) = HeldTotals(held);
        // Here a positive earned total is debited to the queue account and a negative one is
        // credited, so the entry nets out the original queue posting whichever way it ran.
        if (earned != 0)
        {
            // The queue isn't an income account: at delivery the sale passes to income and Sales Awaiting Delivery is cleared by the opposite entry
            var awaiting = await SalesAwaitingDeliveryAsync(ct);
            lines.Add(earned > 0
                ? new JournalLineInput(awaiting, earned, 0, Memo: "Delivered")
                : new JournalLineInput(awaiting, 0, -earned, Memo: "Delivered"));
        }
        if (cost != 0)
        {
            // ...and cost of sales moves the same way: goods shipped but not yet delivered sit in Goods Out for Delivery, which is stock in the company's hands
            var goods = await GoodsOutForDeliveryAsync(ct);
            lines.Add(cost > 0
                ? new JournalLineInput(goods, 0, cost, Memo: "Goods delivered")
                : new JournalLineInput(goods, -cost, 0, Memo: "Goods delivered"));
        }
        // A parcel with no held lines and no totals posts no journal at all, because an empty
        // entry would be refused.
        if (lines.Count > 0)
        {
            var posted = await _journal.PostAsync(on, JournalSource.Auto, AllocationTargetType.SalesDelivery, inv.Id, "Delivered — invoice " + inv.Number, lines, ct);
            if (posted.IsFailure) return posted.Error;
        }

        // Deferred from posting so the reward points don't move while the bill is still only a queued challan
        var settings = await _settings.GetAsync(ct);
        // Points are skipped entirely when membership is off or the rate is zero; walk-in
        // customers are skipped below.
        if (settings.EnableMembership && settings.RewardEarnRate > 0)
        {
            var customer = await _db.Parties.FirstOrDefaultAsync(p => p.Id == inv.PartyId, ct);
            if (customer is { IsSystemWalkIn: false })
            {
                // Points are earned on sales revenue only, so flat charges posted to other accounts earn nothing
                var earnable = held.Where(h => h.Control == ControlAccountType.Sales).Sum(h => h.Credit - h.Debit);
                // Points are floored to a whole number after the redeemed amount is taken off and
                // any negative is clamped to zero. For example, earnable 1,250.00 with 200.00
                // redeemed at a rate of 0.01 gives floor(10.5) = 10 points.
                var earn = (int)Math.Floor(Math.Max(0, earnable - inv.RewardRedeemed) * settings.RewardEarnRate);
                if (earn > 0)
                {
                    // The ledger's running balance is taken after the increment, so it equals the
                    // customer's new total.
                    customer.RewardPoints += earn;
                    inv.RewardPointsEarned = earn;
                    _db.RewardPointsLedger.Add(new RewardPointsLedger
                    {
                        PartyId = customer.Id, Date = on, Type = RewardPointsEntryType.Earn, Points = earn,
                        RunningBalance = customer.RewardPoints, SalesInvoiceId = inv.Id, Note = "Earned on " + inv.Number
                    });
                }
            }
        }

        inv.DeliveryStage = DeliveryStage.Delivered;
        inv.DeliveredOn = on;
        // Clearing the held journal together with setting the stage means a later reread can't
        // repost the same stock entry.
        inv.DeferredPosting = null;
        // Guarded so a delivery can't be saved over a change someone else just made to the same sale
        var saveDelivery = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This sale was changed by someone else while it was being marked delivered, so nothing was recorded. Reload it and try again.", ct);
        if (saveDelivery.IsFailure) return saveDelivery.Error;
        // The collection reported back is capped at what the bill still owes, so a sub-paisa
        // overshoot allowed by the 0.005 tolerance above is never receipted.
        return Result.Success<DeliveredSale?>(new DeliveredSale(inv.Number, inv.PartyId, on, Math.Min(input.CollectedAmount, inv.OpenDue)));
    }

    /// <summary>
    /// The trip failed — the goods come back and the sale is cancelled; what was paid in advance may be kept as the customer's credit.
    /// </summary>
    public async Task<Result> ReturnUndeliveredAsync(Guid id, ReturnParcel input, CancellationToken ct)
    {
        var on = input.Date ?? (await BusinessClock.TodayAsync(_db, ct)).Date;

        // Damaged quantities are summed per line first, because the same line may be listed twice
        var damaged = new Dictionary<int, decimal>();
        // A missing damaged list means nothing came back damaged.
        foreach (var d in input.Damaged ?? [])
            damaged[d.LineNo] = damaged.GetValueOrDefault(d.LineNo) + d.Qty;

        // The whole return is one unit of work, so a parcel is never left half returned
        return await UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // Locked the same way as marking it delivered, so a return and a delivery of the same parcel can't run at once
            await UnitOfWork.LockDocumentAsync(_db, "sale-delivery", id, token);
            // The final true marks this as a parcel return instead of an ordinary cancel of the
            // sale.
            return await CancelCoreAsync(id, new CancelDocument(input.Reason), token,
                new ReturnedParcel(on, damaged, input.KeepAdvanceAsCredit), true);
        }, ct);
    }

    // -------------------- job bill --------------------
    public async Task<Result<SalesInvoiceDto>> CreateJobBillAsync(Guid jobId, CreateJobBill input, CancellationToken ct)
        => await UnitOfWork.InTransactionWithRaceRetryAsync(_db, token => CreateJobBillCoreAsync(jobId, input, token), ct);

    /// <summary>
    /// Resolves the job and reads off the costs the bill passes on, checking the caller may bill a job on its own branch and that the bill isn't dated before the job opened or before a cost on it.
    /// </summary>
    private async Task<Result<JobBillParts>> LoadJobBillAsync(Guid jobId, Party party, CreateSalesInvoice input, CancellationToken ct)
    {
        // The job is locked before it is read, so two bills raised at once can't both see it
        // unbilled.
        await UnitOfWork.LockDocumentAsync(_db, "job", jobId, ct);
        var job = await _db.ServiceJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null) return Error.NotFound("Job not found.");

        // The bill is for the job's own client, so a cost paid on someone else's behalf can't be billed to the wrong client
        if (job.PartyId != party.Id)
            return Error.Validation("This bill is not for the job's client.");

        // A closed job is locked in; a cancelled one is dead.
        if (job.Status is JobStatus.Closed or JobStatus.Cancelled)
            return Error.Conflict($"Job {job.Number} is {(job.Status == JobStatus.Closed ? "closed. Reopen it to bill it again." : "cancelled.")}");

        // A branch operator bills only their own branch's jobs
        if (await _branch.GuardDocumentAsync(job.BranchId, ct) is { } denied) return denied;

        // A job bill can't be dated before the job opened
        if (input.Date < job.OpenedOn)
            return Error.Validation($"A job bill can't be dated before the job was opened ({job.OpenedOn:yyyy-MM-dd}). | জব বিল জব খোলার তারিখ ({job.OpenedOn:yyyy-MM-dd}) এর আগে হতে পারে না।");

        // Only costs not yet billed are passed on, oldest first
        var costs = await _db.JobDisbursements.Where(d => d.JobId == jobId && d.Status != DocumentStatus.Cancelled && d.BilledInvoiceId == null).OrderBy(d => d.Date).ThenBy(d => d.Number).ToListAsync(ct);

        // A bill dated before its newest cost would leave that cost outside the bill's date, so it's refused, the way one dated before the job opened is
        if (costs.Count > 0)
        {
            var latestCost = costs.Max(d => d.Date);
            if (input.Date < latestCost)
                return Error.Validation($"A job bill can't be dated before the costs on it. The latest cost was paid on {latestCost:yyyy-MM-dd}.");
        }

        // The total is the plain sum of the unbilled costs, and it is zero when there are none.
        return Result.Success(new JobBillParts(job, costs, costs.Sum(d => d.Amount)));
    }

    /// <summary>
    /// The entry that recovers what was paid on the client's behalf, billed at cost.
    /// </summary>
    private async Task<JournalLineInput> JobBillReimbursableLineAsync(JobBillParts job, Guid partyId, CancellationToken ct)
    {
        // The costs were paid out on the client's behalf, so Reimbursable from Clients is credited with their whole total against the client
        var reimbursable = await _journal.EnsureControlAccountAsync(ControlAccountType.ReimbursableFromClients, "1270", "Reimbursable from Clients", AccountType.Asset, NormalBalance.Debit, ct);
        // The line is credited against the client as party, so the receivable stays matched to
        // that client.
        return new JournalLineInput(reimbursable, 0, job.Total, partyId, "Paid on client's behalf, billed at cost");
    }

    private Task AttachJobBillAsync(SalesInvoice invoice, JobBillParts job, CancellationToken ct)
    {
        // Each cost is linked to this bill so that voiding the bill can find and release exactly
        // these costs.
        foreach (var d in job.Costs)
            d.BilledInvoiceId = invoice.Id;
        // blocks a second bill without closing the job — reopening the job removes the block, voiding this bill puts it back
        job.Job.Status = JobStatus.Billed;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The bill is gone; what it had billed goes back on the job for the office to bill again.
    /// </summary>
    private async Task<Result> UnbillJobAsync(SalesInvoice inv, CancellationToken ct)
    {
        // This is called only for bills that carry a job.
        var jobId = inv.JobId!.Value;
        await UnitOfWork.LockDocumentAsync(_db, "job", jobId, ct);
        var job = await _db.ServiceJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        // If the job no longer exists there is nothing to release, so voiding still goes ahead.
        if (job is null) return Result.Success();
        if (job.Status == JobStatus.Closed)
            return Result.Failure(Error.Conflict($"Job {job.Number} is closed. Reopen it first, then void this bill."));
        foreach (var d in await _db.JobDisbursements.Where(d => d.BilledInvoiceId == inv.Id).ToListAsync(ct))
            d.BilledInvoiceId = null;
        // Back to open only if no other live bill still holds the job Billed
        var anotherBill = await _db.SalesInvoices.AsNoTracking().AnyAsync(i => i.JobId == jobId && i.Id != inv.Id && i.Status != DocumentStatus.Cancelled, ct);
        // A job that was reopened or moved on from Billed keeps its current status.
        if (job.Status == JobStatus.Billed && !anotherBill)
            job.Status = JobStatus.Open;
        return Result.Success();
    }
}
