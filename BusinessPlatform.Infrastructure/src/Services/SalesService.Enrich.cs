/*
 * Fills in display fields of an already mapped sales invoice DTO from the database: consignment
 * lot numbers and the consignment total in EnrichAsync, and job billing details with billed
 * disbursements in EnrichJobAsync. Both return a modified copy built with with-expressions and
 * read rows with AsNoTracking.
 */
namespace BusinessPlatform.Infrastructure.Services;

using System.Linq.Expressions;

using BusinessPlatform.Application;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

public sealed partial class SalesService : ISalesService
{
    public async Task<SalesInvoiceDto> EnrichAsync(SalesInvoice inv, SalesInvoiceDto dto, CancellationToken ct)
    {
        dto = dto with { ConsignmentTotal = inv.ConsignmentTotal };

        // Distinct makes several lines sharing one lot cost a single lookup; when no line has a
        // lot, the query and line rewrite are skipped and only ConsignmentTotal changes.
        var lotIds = inv.Lines.Where(l => l.ConsignmentLotId is not null).Select(l => l.ConsignmentLotId!.Value).Distinct().ToList();
        if (lotIds.Count > 0)
        {
            var numbers = await _db.ConsignmentLots.AsNoTracking()
                .Where(l => lotIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Number, ct);
            // dto.Lines is matched to invoice lines by position after sorting by LineNo, so the
            // DTO lines must be built in that same order and count; a shorter ordered list throws
            // on ordered[i].
            var ordered = inv.Lines.OrderBy(l => l.LineNo).ToList();
            var lines = dto.Lines.Select((l, i) =>
            {
                var src = ordered[i];
                // A line with no lot, or whose lot id has no matching row, gets an empty string
                // rather than null.
                var number = src.ConsignmentLotId is { } lotId && numbers.TryGetValue(lotId, out var n) ? n : "";
                return l with { ConsignmentLotNumber = number };
            }).ToList();
            dto = dto with { Lines = lines };
        }
        return dto;
    }

    private async Task<SalesInvoiceDto> EnrichJobAsync(SalesInvoice inv, SalesInvoiceDto dto, CancellationToken ct)
    {
        var job = await _db.ServiceJobs.AsNoTracking()
            .FirstOrDefaultAsync(j => j.Id == inv.JobId, ct);
        // With no matching job, the DTO is returned as given.
        if (job is null)
        {
            return dto;
        }

        // Only disbursements billed on this invoice are listed, earliest date first with Number
        // breaking ties; the reimbursable total shown comes from the invoice, not from summing
        // this list.
        var reimbursables = await _db.JobDisbursements.AsNoTracking()
            .Where(d => d.BilledInvoiceId == inv.Id)
            .OrderBy(d => d.Date).ThenBy(d => d.Number)
            .Select(d => new JobReimbursableDto(d.Date, d.Head, d.VoucherNo, d.Number, d.Amount))
            .ToListAsync(ct);
        return dto with
        {
            Job = new JobBillInfoDto(job.Id, job.Number, job.Title, job.LcNo, job.BlNo, job.BillOfEntryNo, job.ContainerNos,
                job.Port, job.GoodsDescription, inv.ReimbursableTotal, reimbursables),
        };
    }
}
