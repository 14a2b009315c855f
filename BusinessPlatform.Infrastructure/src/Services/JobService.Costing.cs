/*
 * Builds the read model for one job's costing card: the party name, the job's disbursements, the
 * sales invoices tagged to it and its incoming payments are each loaded untracked in turn, then
 * combined in memory into totals, row lists and action flags. Account names and bill numbers are
 * looked up through dictionaries so each disbursement row can show them without further queries.
 */
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Job costing. A Job is one import shipment / one job account; charges to the
/// client accumulate as Sales Invoices tagged with the JobId. The card assembles gross billed,
/// service income, balance due, advances, disbursements out-of-pocket and the part of them
/// not yet billed.</summary>
public sealed partial class JobService : IJobService
{
    /// <summary>
    /// Runs its queries one after another on the same context; nothing is saved or tracked, so the
    /// returned DTO is a snapshot.
    /// </summary>
    private async Task<JobDto> ToDtoAsync(ServiceJob job, CancellationToken ct)
    {
        var tenant = _db.CurrentBusinessId;

        // A job whose party row is not found still renders, with a dash in place of the name.
        var partyName = await _db.PartiesForDocuments.AsNoTracking()
            .Where(p => p.Id == job.PartyId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "—";

        var disbursements = await _db.JobDisbursements.AsNoTracking()
            .Where(d => d.JobId == job.Id).OrderBy(d => d.Date).ThenBy(d => d.Number)
            .ToListAsync(ct);

        var bills = await _db.SalesInvoices.AsNoTracking().Where(i => i.JobId == job.Id)
            .OrderBy(i => i.Date).ThenBy(i => i.Number)
            .Select(i => new
            {
                i.Id, i.Number, i.Date, i.Status, i.ReimbursableTotal, i.TaxTotal, i.RoundOff, i.GrandTotal,
                // balance due, worked out in SQL — settled returns and redeemed rewards come off
                Due = i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled
            }).ToListAsync(ct);

        // Only incoming payments that are not cancelled count as advances; their sum becomes the
        // card's advance total.
        var advances = await _db.Payments.AsNoTracking()
            .Where(p => p.JobId == job.Id && p.Direction == PaymentDirection.In
                && p.Status != DocumentStatus.Cancelled)
            .OrderBy(p => p.Date).ThenBy(p => p.Number)
            .Select(p => new JobAdvanceDto(p.Id, p.Number, p.Date, p.Amount)).ToListAsync(ct);

        var accountIds = disbursements.Select(d => d.FinancialAccountId).Distinct().ToList();
        // IgnoreQueryFilters drops every global filter for this query, so the BusinessId test is
        // what keeps it to the current tenant.
        var accountNames = await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
            .Where(a => a.BusinessId == tenant && accountIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        // Built from all bills, including cancelled ones, so a disbursement billed on a cancelled
        // invoice still shows that number; an invoice id outside this job's bills gives null.
        var billNumbers = bills.ToDictionary(b => b.Id, b => b.Number);

        // A row is flagged unbilled only when it is Posted and has no billed invoice.
        var lines = disbursements.Select(d => new JobDisbursementDto(
            d.Id, d.Number, d.Date, d.Head, d.Amount, d.FinancialAccountId,
            accountNames.GetValueOrDefault(d.FinancialAccountId, "—"), d.VoucherNo, d.Note,
            d.Status, d.BilledInvoiceId, d.BilledInvoiceId is { } b
                ? billNumbers.GetValueOrDefault(b) : null,
            d.Status == DocumentStatus.Posted && d.BilledInvoiceId is null, d.CancelNote)).ToList();

        // Totals use only Posted disbursements, but bills are excluded only when Cancelled, so
        // every other bill status counts.
        var activeDisbursements = disbursements.Where(d => d.Status == DocumentStatus.Posted).ToList();
        var activeBills = bills.Where(b => b.Status != DocumentStatus.Cancelled).ToList();
        var outOfPocket = activeDisbursements.Sum(d => d.Amount);
        // Example: posted 300 billed plus 200 unbilled gives out-of-pocket 500 and unbilled 200.
        var disbursementsUnbilled = activeDisbursements.Where(d => d.BilledInvoiceId == null).Sum(d => d.Amount);
        // Only an Open or Billed job exposes actions. The flags are given in constructor order,
        // and the third also requires that no active disbursement is still unbilled.
        var canClose = job.Status is JobStatus.Open or JobStatus.Billed;
        // Service income is grand total less reimbursable, tax and round-off, e.g. 1180 − 500 − 80
        // − 0 = 600. The last flag also needs no posted disbursements and no non-cancelled bills.
        return new JobDto(job.Id, job.Number, job.PartyId, partyName, job.BranchId, job.OpenedOn,
            job.Title, job.Status, job.LcNo, job.BlNo, job.BillOfEntryNo, job.ContainerNos,
            job.Port, job.GoodsDescription, job.AssessableValue, job.Notes, job.ClosedOn,
            job.CancelNote, job.CreatedAtUtc, advances.Sum(a => a.Amount), outOfPocket, disbursementsUnbilled,
            activeBills.Sum(b => b.GrandTotal), activeBills.Sum(b => b.GrandTotal - b.ReimbursableTotal - b.TaxTotal - b.RoundOff),
            activeBills.Sum(b => b.Due),
            lines,
            bills.Select(b => new JobBillRowDto(b.Id, b.Number, b.Date, b.Status,
                b.ReimbursableTotal, b.GrandTotal - b.ReimbursableTotal - b.TaxTotal - b.RoundOff,
                b.TaxTotal, b.GrandTotal, b.Due)).ToList(),
            advances,
            canClose, canClose, canClose && !activeDisbursements.Any(d => d.BilledInvoiceId is null),
            job.Status == JobStatus.Closed, canClose && activeDisbursements.Count == 0 && activeBills.Count == 0);
    }
}
