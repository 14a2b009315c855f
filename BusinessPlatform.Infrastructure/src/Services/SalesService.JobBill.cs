using BusinessPlatform.Application;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    private async Task<Result<SalesInvoiceDto>> CreateJobBillCoreAsync(Guid jobId, CreateJobBill input, CancellationToken ct)
    {
        // A bill is a sales invoice raised against a job: the party comes from the job, and the
        // lines are the firm's service items. A commission may be typed as a percent of the job's
        // assessable value.
        if (input.Lines is null || input.Lines.Count == 0)
            return Error.Validation("Add at least one service line (commission, documentation …). The costs paid for the client are added by themselves.");

        // Job files switched off means no job bill either.
        if (!await JobRules.IsOnAsync(_db, ct))
            return Error.Forbidden("Job files are switched off for this business. Turn them on in Settings.");

        // Read without tracking: the job is only a source of the party, branch and assessable
        // value here.
        var job = await _db.ServiceJobs.AsNoTracking()
            .FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null) return Error.NotFound("Job not found.");
        // The job's branch decides access, so this runs only after the job is loaded; a non-null
        // result is the refusal and is returned unchanged.
        if (await _branch.GuardDocumentAsync(job.BranchId, ct) is { } denied) return denied;

        // Resolve + check every service line's product up front: it must be a service item.
        var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        var byId = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.IsService, p.Kind, p.BaseUnitId })
            .ToDictionaryAsync(p => p.Id, ct);
        var lines = new List<SalesLineInput>(input.Lines.Count);
        foreach (var l in input.Lines)
        {
            // Ids are de-duplicated for the lookup, so two lines may share a product; a single
            // unknown id fails the whole bill before anything is built.
            if (!byId.TryGetValue(l.ProductId, out var p))
                return Error.Validation("A service item on the bill was not found.");
            // Costs paid for the client must not appear as the firm's own lines.
            if (!p.IsService)
                return Error.Validation($"'{p.Name}' is not a service item. A job bill's own lines are services (commission, documentation); costs paid for the client are recorded as disbursements.");

            var qty = l.Qty;
            var rate = l.Rate;
            // A commission typed as a PERCENT of the assessable value: qty 1, rate = assessable × percent / 100.
            if (l.PercentOfAssessable is { } pct)
            {
                var assessable = job.AssessableValue;
                if (assessable is null || assessable <= 0)
                    return Error.Validation("This job has no assessable value, so a percentage commission can't be worked out. Type the amount instead.");
                // Checked only after the assessable value, so a job without one reports that
                // first. A percent of 0 is accepted and yields a zero-rate line.
                if (pct < 0 || pct > 100)
                    return Error.Validation("The commission percent must be between 0 and 100.");
                qty = 1m;
                // Rounded to cents, midpoints away from zero: an assessable value of 12,345.67 at
                // 2.5% gives 308.64175, stored as 308.64. Quantity is forced to 1, so the line
                // total equals this rate and any typed qty or rate is ignored.
                rate = decimal.Round(assessable.Value * pct / 100m, 2, MidpointRounding.AwayFromZero);
            }

            lines.Add(new SalesLineInput(
                l.ProductId,
                null,
                p.BaseUnitId,
                null,
                qty,
                rate,
                0m,
                null,
                null,
                null,
                0m,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                null,
                null));
        }

        // The party comes from the job.
        var input1 = new CreateSalesInvoice(
            job.PartyId,
            null,
            input.Date,
            BusinessPlatform.Domain.Enums.SaleType.Cash,
            lines,
            input.Payments,
            0m,
            0m,
            input.Notes,
            null,
            input.TaxRate,
            null,
            input.DueDate,
            null,
            0m,
            0m,
            null,
            0m,
            false,
            null,
            BusinessPlatform.Domain.Enums.PaymentMethod.Cash,
            null,
            null,
            input.ClientRef,
            null,
            null,
            null,
            null,
            null,
            false,
            0m,
            false,
            false,
            false,
            null,
            null,
            null,
            null,
            null,
            null);

        // The job id is passed through so the invoice is tied to the job; any failure from
        // creation is returned as is.
        var created = await CreateCoreAsync(input1, ct, null, null, jobId);
        if (created.IsFailure) return created;

        // The invoice is read back after saving, and the job details are attached only when the
        // stored invoice actually carries a job id.
        var inv = await _db.SalesInvoices.AsNoTracking().FirstAsync(i => i.Id == created.Value.Id, ct);
        return Result.Success(inv.JobId.HasValue
            ? await EnrichJobAsync(inv, created.Value, ct)
            : created.Value);
    }
}
