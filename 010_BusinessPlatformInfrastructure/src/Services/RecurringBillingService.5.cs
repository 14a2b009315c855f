using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Infrastructure.Persistence;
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
            .Where(r => r.Status == InvoiceStatus.Active && r.NextRunDate <= today)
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
                if (o == PeriodOutcome.Future)
                {
                    // Reached a future period; stop processing.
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
}
