using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class RecurringBillingService : IRecurringBillingService
{
    public async Task<Result<RecurringRunResult>> RunDueAsync(CancellationToken ct)
    {
        // Today's date in the configured display zone.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        // Only ids are loaded, so each plan is re-read inside its own transactions rather than
        // held across the loop.
        var due = await _db.RecurringInvoices.AsNoTracking()
            .Where(r => r.Status == RecurringStatus.Active && r.NextRunDate <= today)
            .Where(r => _db.Parties.Any(p => p.Id == r.PartyId && p.IsActive))
            .Select(r => r.Id)
            .ToListAsync(ct);

        int attempted = 0, billed = 0, failed = 0;

        foreach (var planId in due)
        {
            await _db.InTransactionAsync(t => PrepareRunAsync(planId, today, t), ct);

            // Clears entities tracked by the preparation transaction so each period starts from a
            // fresh read of the plan.
            _db.ChangeTracker.Clear();

            var planAttempted = false;

            // Process each period up to a cap; every period runs in its own transaction.
            const int maxPeriodsPerRun = 24;
            for (int iteration = 0; iteration < maxPeriodsPerRun; iteration++)
            {
                var outcome = await _db.InTransactionAsync(t => TryRunOneAsync(planId, today, t), ct);

                // Clearing after every period, including a failed one, keeps stale or rolled-back
                // entities out of the next transaction and the failure record.
                _db.ChangeTracker.Clear();

                if (outcome.IsFailure)
                {
                    // Failure: record it and stop processing this plan.
                    failed++;
                    await RecordFailureAsync(planId, outcome.Error.Message);
                    break;
                }

                var o = outcome.Value;
                if (o == PeriodOutcome.NothingDue)
                {
                    // Nothing more is due yet; stop processing.
                    break;
                }

                if (o == PeriodOutcome.Billed)
                {
                    billed++;
                }

                // A plan counts as attempted once any period returns a non-future outcome, even if
                // nothing was billed; a plan whose first period fails counts only as failed.
                planAttempted = true;
            }

            if (planAttempted)
            {
                attempted++;
            }
        }

        return Result.Success(new RecurringRunResult(attempted, billed, failed));
    }

    /// <summary>
    /// Runs the due plans for the scheduler, which acts as the business owner.
    /// </summary>
    public async Task<Result<RecurringRunResult>> RunScheduledAsync(Guid ownerUserId, CancellationToken ct)
    {
        var feature = await EnsureFeatureAsync(ownerUserId, ct);
        if (feature.IsFailure) return feature.Error;
        return await RunDueAsync(ct);
    }

    /// <summary>
    /// A plan that has fallen more than <see cref="MaxCatchUpPeriods"/> periods behind is moved up
    /// to the current period first; the skipped range is kept for <see cref="BackBillAsync"/>.
    /// </summary>
    private async Task<Result<bool>> PrepareRunAsync(Guid planId, DateOnly today, CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "recurring", planId, ct);
        var plan = await _db.RecurringInvoices.FirstOrDefaultAsync(r => r.Id == planId, ct);
        if (plan is null || plan.Status != RecurringStatus.Active) return Result.Success(false);

        var behind = 0;
        for (var d = plan.NextRunDate; d <= today && behind <= MaxCatchUpPeriods; d = Advance(plan, d)) behind++;
        if (behind <= MaxCatchUpPeriods || !CatchUpToCurrentPeriod(plan, today)) return Result.Success(false);
        await _db.SaveChangesAsync(ct);
        return Result.Success(true);
    }

    /// <summary>
    /// Bills the plan's next due period, if one is due, and moves its date on.
    /// </summary>
    private async Task<Result<PeriodOutcome>> TryRunOneAsync(Guid planId, DateOnly today, CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "recurring", planId, ct);
        var plan = await _db.RecurringInvoices.FirstOrDefaultAsync(r => r.Id == planId, ct);
        if (plan is null || plan.Status != RecurringStatus.Active || plan.NextRunDate > today)
            return Result.Success(PeriodOutcome.NothingDue);

        var date = plan.NextRunDate;
        // A bill already made for this date (a run that died after billing) is not made again.
        var existing = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.RecurringInvoiceId == plan.Id && i.Status != DocumentStatus.Cancelled
                        && (i.Date == date || (i.Notes != null && i.Notes.Contains(PeriodMarker(date)))))
            .Select(i => (Guid?)i.Id).FirstOrDefaultAsync(ct);
        var outcome = PeriodOutcome.AlreadyBilled;
        if (existing is null)
        {
            var billed = await BillAsync(plan, date, today, ct);
            if (billed.IsFailure) return Result.Failure<PeriodOutcome>(billed.Error);
            existing = billed.Value;
            plan.GeneratedCount++;
            outcome = PeriodOutcome.Billed;
        }

        plan.LastRunDate = date;
        plan.LastInvoiceId = existing;
        plan.LastError = null;
        plan.NextRunDate = Advance(plan, date);
        await _db.SaveChangesAsync(ct);
        return Result.Success(outcome);
    }

    /// <summary>Keeps the failure on the plan, outside the rolled-back transaction.</summary>
    private Task RecordFailureAsync(Guid planId, string message) =>
        _db.RecurringInvoices.Where(r => r.Id == planId)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastError, message.Length > 500 ? message[..500] : message), CancellationToken.None);

    /// <summary>
    /// Bills the periods a resumed plan skipped (BackBillFrom up to BackBillUntil), at most
    /// <see cref="MaxBackBillPerCall"/> per call; what is left stays for the next call.
    /// </summary>
    public Task<Result<RecurringRunResult>> BackBillAsync(Guid id, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            var feature = await EnsureFeatureAsync(token);
            if (feature.IsFailure) return Result.Failure<RecurringRunResult>(feature.Error);
            await UnitOfWork.LockDocumentAsync(_db, "recurring", id, token);
            var plan = await _db.RecurringInvoices.FirstOrDefaultAsync(r => r.Id == id, token);
            if (plan is null) return Result.Failure<RecurringRunResult>(Error.NotFound("Plan not found."));
            if (plan.BackBillFrom is not { } from || plan.BackBillUntil is not { } until)
                return Result.Failure<RecurringRunResult>(Error.Conflict("This plan has no missed periods to bill."));

            var (today, _) = await BusinessClock.TodayAsync(_db, token);
            var billed = 0;
            var date = from;
            for (; date < until && billed < MaxBackBillPerCall; date = Advance(plan, date))
            {
                var bill = await BillAsync(plan, date, today, token);
                if (bill.IsFailure) return Result.Failure<RecurringRunResult>(bill.Error);
                plan.GeneratedCount++;
                plan.LastInvoiceId = bill.Value;
                billed++;
            }

            // The range closes once every skipped period is billed.
            if (date >= until) { plan.BackBillFrom = null; plan.BackBillUntil = null; }
            else plan.BackBillFrom = date;
            await _db.SaveChangesAsync(token);
            return Result.Success(new RecurringRunResult(1, billed));
        }, ct);

    /// <summary>The text that marks which period a bill covers, kept in its note.</summary>
    private static string PeriodMarker(DateOnly date) => $"P{date:yyyy-MM-dd}";

    private async Task<Result<RecurringDto>> GetDtoAsync(Guid id, CancellationToken ct) =>
        (await ListAsync(ct)).FirstOrDefault(d => d.Id == id) is { } dto ? dto : Error.NotFound("Plan not found.");
}
