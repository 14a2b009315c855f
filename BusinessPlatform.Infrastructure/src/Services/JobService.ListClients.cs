/*
 * Lists one summary row per client that has Open or Ready service jobs in the caller's branch, or
 * in all branches when no branch filter applies. Job ids and party ids from the first query limit
 * the later lookups of open disbursements and party names, which are then merged per party in
 * memory.
 */
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class JobService : IJobService
{
    public async Task<IReadOnlyList<JobClientRow>> ListClientsAsync(CancellationToken ct = default)
    {
        // A null FilterBranchId turns off the branch condition below, so jobs from every branch
        // are included.
        var access = await _branch.GetAsync(ct);
        var branchId = access.FilterBranchId;

        // Active jobs (Open or Ready), scoped to the caller's branch.
        var jobs = await _db.ServiceJobs.AsNoTracking()
            .Where(j => (branchId == null || j.BranchId == branchId)
                && (j.Status == JobStatus.Open || j.Status == JobStatus.Ready))
            .Select(j => new { j.Id, j.PartyId })
            .ToListAsync(ct);

        // With no active jobs there are no parties to report, so the later queries are skipped.
        if (jobs.Count == 0) return [];

        var jobIds = jobs.Select(j => j.Id).ToList();
        // Distinct gives each client exactly one row even with several jobs; jobs for parties A, A
        // and B yield two rows with ActiveJobs 2 and 1.
        var partyIds = jobs.Select(j => j.PartyId).Distinct().ToList();

        // Open disbursements per party: everything spent, and what no invoice has picked up yet.
        var spent = (await _db.JobDisbursements.AsNoTracking()
            .Where(d => jobIds.Contains(d.JobId) && d.Status == DisbursementStatus.Open)
            .GroupBy(d => d.PartyId)
            .Select(g => new
            {
                g.Key,
                All = g.Sum(d => d.Amount),
                Unbilled = g.Sum(d => d.BilledInvoiceId == null ? d.Amount : 0m),
            })
            .ToListAsync(ct))
            .ToDictionary(x => x.Key);

        // Invoices raised against these jobs, per party, cancelled ones excluded.
        var bills = (await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.JobId != null
                && jobIds.Contains(i.JobId.Value)
                && i.Status != InvoiceStatus.Cancelled)
            .GroupBy(i => i.PartyId)
            .Select(g => new
            {
                g.Key,
                Total = g.Sum(i => i.GrandTotal),
                Due = g.Sum(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled),
            })
            .ToListAsync(ct))
            .ToDictionary(x => x.Key);

        // A party missing from this lookup still gets a row, with an empty name.
        var names = await _db.PartiesForDocuments.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return partyIds.Select(pid =>
        {
            // Parties with no open disbursements are absent from the dictionary, so s stays null
            // and both totals fall back to 0.
            spent.TryGetValue(pid, out var s);

            return new JobClientRow
            {
                PartyId = pid,
                PartyName = names.TryGetValue(pid, out var n) ? n : "",
                ActiveJobs = jobs.Count(j => j.PartyId == pid),
                AllSpent = s?.All ?? 0m,
                UnbilledSpent = s?.Unbilled ?? 0m,
            };
        })
        .OrderByDescending(r => r.SpentNotBilled)
        .ThenBy(r => r.PartyName)
        .ToList();
    }
}
