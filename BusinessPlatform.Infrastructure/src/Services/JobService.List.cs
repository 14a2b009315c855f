/*
 * Builds one page of service jobs for a list view. Results are limited to the caller's branch and
 * filtered by status, party, named filters, search terms and an opened-on date range. The filtered
 * query is counted for the total, then sorted and paged. Only the jobs on that page get two
 * grouped queries, one summing posted disbursements and one summing non-cancelled sales invoices.
 * Those sums are matched to jobs by id and merged into each list item.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class JobService : IJobService
{
    public async Task<PagedResult<JobListItem>> ListAsync(PageRequest page, JobStatus? status, Guid? partyId, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        // A null branch id makes the Where clause below pass every branch; otherwise only that
        // branch's jobs are kept.
        var branchId = access.FilterBranchId;

        // This is an inner join, so a job whose party has no row in PartiesForDocuments is left
        // out of both the page and the total.
        var q = from j in _db.ServiceJobs.AsNoTracking().Where(x => branchId == null || x.BranchId == branchId)
                join p in _db.PartiesForDocuments.AsNoTracking() on j.PartyId equals p.Id
                select new { j, Party = p.Name };

        if (status.HasValue)
        {
            var s = status.Value;
            q = q.Where(x => (int)x.j.Status == (int)s);
        }

        if (partyId.HasValue)
        {
            var pid = partyId.Value;
            q = q.Where(x => x.j.PartyId == pid);
        }
        // Jobs with approved disbursements that are not billed yet.
        if (page.IsFilter("unbilled"))
            q = q.Where(x => _db.JobDisbursements
                .Any(d => d.JobId == x.j.Id && d.Status == DocumentStatus.Posted && d.BilledInvoiceId == null));

        // Open jobs only — Open + Billed — for the "what's still running" view.
        if (page.IsFilter("open"))
            q = q.Where(x => x.j.Status == JobStatus.Open || x.j.Status == JobStatus.Billed);

        // Each pattern adds its own Where, so every term must match at least one field. Nullable
        // fields are null-checked before ILike, and backslash is the escape character.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search!))
                q = q.Where(x =>
                    EF.Functions.ILike(x.j.Number, pat, "\\")
                    || EF.Functions.ILike(x.j.Title, pat, "\\")
                    || EF.Functions.ILike(x.Party, pat, "\\")
                    || (x.j.LcNo != null && EF.Functions.ILike(x.j.LcNo!, pat, "\\"))
                    || (x.j.BlNo != null && EF.Functions.ILike(x.j.BlNo!, pat, "\\"))
                    || (x.j.BillOfEntryNo != null && EF.Functions.ILike(x.j.BillOfEntryNo!, pat, "\\"))
                    || (x.j.ContainerNos != null && EF.Functions.ILike(x.j.ContainerNos!, pat, "\\")));

        if (page.From.HasValue)
        {
            var from = page.From.Value;
            q = q.Where(x => x.j.OpenedOn >= from);
        }
        if (page.To.HasValue)
        {
            var to = page.To.Value;
            q = q.Where(x => x.j.OpenedOn <= to);
        }

        // The count runs after every filter but before sorting and paging, so the total covers all
        // matching jobs, not just this page.
        var total = await q.CountAsync(ct);

        // With a recognized sort key, OpenedOn descending breaks ties. When Apply returns null,
        // the list falls back to newest OpenedOn first.
        var ordered = SortMap.For(q)
            .Add("date", x => x.j.OpenedOn)
            .Add("number", x => x.j.Number)
            .Add("client", x => x.Party)
            .Add("status", x => x.j.Status)
            .Apply(q, page.Sort)
            ?.ThenByDescending(x => x.j.OpenedOn)
            ?? q.OrderByDescending(x => x.j.OpenedOn);

        // CreatedAtUtc and Number are further tie-breakers that fix the row order, so consecutive
        // Skip/Take pages neither repeat nor drop rows.
        var page_ = await ordered.ThenByDescending(x => x.j.CreatedAtUtc)
            .ThenByDescending(x => x.j.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .ToListAsync(ct);

        var ids = page_.Select(r => r.j.Id).ToList();

        // Spend per job from approved disbursements: everything, and the part not billed yet.
        var spent = await _db.JobDisbursements.AsNoTracking()
            .Where(d => ids.Contains(d.JobId) && d.Status == DocumentStatus.Posted)
            .GroupBy(d => d.JobId)
            .Select(g => new
            {
                Key = g.Key,
                All = g.Sum(d => d.Amount),
                Unbilled = g.Sum(d => d.BilledInvoiceId == null ? d.Amount : 0m),
            })
            .ToListAsync(ct);
        // A job with no posted disbursements has no entry here, so the lookup below gives null and
        // both sums fall back to 0. For example, 100 billed plus 40 unbilled gives All 140 and
        // Unbilled 40.
        var spentByJob = spent.ToDictionary(x => x.Key);

        var billed = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.JobId != null && ids.Contains(i.JobId!.Value) && i.Status != DocumentStatus.Cancelled)
            .GroupBy(i => i.JobId!.Value)
            .Select(g => new { Key = g.Key, Total = g.Sum(i => i.GrandTotal) })
            .ToListAsync(ct);
        // A job with no non-cancelled invoices is missing here, and GetValueOrDefault then yields
        // 0 for billed.
        var billedByJob = billed.ToDictionary(x => x.Key, x => x.Total);

        var items = page_.Select(r =>
        {
            var sp = spentByJob.GetValueOrDefault(r.j.Id);
            return ToListItem(r.j, r.Party, sp?.All ?? 0m, sp?.Unbilled ?? 0m, billedByJob.GetValueOrDefault(r.j.Id));
        }).ToList();

        return new PagedResult<JobListItem>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    private static JobListItem ToListItem(ServiceJob j, string party, decimal spent, decimal spentNotBilled, decimal billed) =>
        new(j.Id, j.Number, j.PartyId, party, j.OpenedOn, j.Title, j.Status, j.LcNo, j.BlNo,
            spent, spentNotBilled, billed, j.CreatedAtUtc);
}
