/*
 * Builds a consignment summary from five read-only totals, each limited to the current branch
 * filter when one is set. Invoice consignment totals and settlement commissions honour the
 * optional inclusive date range, while the open lot count, consignor balance and unapplied
 * advances ignore it. Each sum runs over nullable decimal, so an empty set yields zero.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Storage;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    public async Task<ConsignmentSummaryDto> SummaryAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // A null FilterBranchId means no branch restriction, which is why every query below
        // accepts branch == null.
        var branch = (await _branch.GetAsync(ct)).FilterBranchId;

        var invoices = _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status != DocumentStatus.Cancelled && i.ConsignmentTotal > 0
                        && (branch == null || i.BranchId == branch));
        // Both bounds are inclusive, so equal from and to dates select just that day; either bound
        // may be omitted to leave that side open.
        if (from.HasValue) invoices = invoices.Where(i => i.Date >= from.Value);
        if (to.HasValue) invoices = invoices.Where(i => i.Date <= to.Value);
        // Casting to decimal? makes SumAsync return null over no rows, and ?? turns that into 0.
        var remova = await invoices.SumAsync(i => (decimal?)i.ConsignmentTotal, ct) ?? 0;

        var activeLots = await _db.ConsignmentLots.AsNoTracking()
            .CountAsync(l => l.Status == ConsignmentLotStatus.Open && (branch == null || l.BranchId == branch), ct);

        // Takes the first consignor-payable control account; when none exists, dovuto stays 0.
        var principalId = await _db.Accounts.AsNoTracking()
            .Where(a => a.IsControl && a.ControlType == ControlAccountType.ConsignorPayable)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        decimal dovuto = 0;
        if (principalId.HasValue)
        {
            var pid = principalId.Value;
            // Credit minus debit on the principals account gives the balance owed to consignors,
            // for example 500 credited and 120 paid out gives 380. The join reaches the entry's
            // branch and keeps posted entries only, as the statement does, and no date range
            // applies, so this is always the balance to date.
            dovuto = await _db.JournalLines.AsNoTracking()
                .Join(_db.JournalEntries.AsNoTracking(), l => l.JournalEntryId, je => je.Id,
                    (l, je) => new { l, je })
                .Where(x => x.l.AccountId == pid && x.je.IsPosted && (branch == null || x.je.BranchId == branch))
                .SumAsync(x => (decimal?)(x.l.Credit - x.l.Debit), ct) ?? 0;
        }

        // Each advance contributes its unapplied part, for example 300 advanced with 200 applied
        // adds 100.
        var campionato = await _db.ConsignmentAdvances.AsNoTracking()
            .Where(a => a.Status != DocumentStatus.Cancelled && (branch == null || a.BranchId == branch))
            .SumAsync(a => (decimal?)(a.Amount - a.AppliedAmount), ct) ?? 0;

        var settlements = _db.ConsignmentSettlements.AsNoTracking()
            .Where(s => s.Status != DocumentStatus.Cancelled && (branch == null || s.BranchId == branch));
        if (from.HasValue) settlements = settlements.Where(s => s.Date >= from.Value);
        if (to.HasValue) settlements = settlements.Where(s => s.Date <= to.Value);
        // Only non-cancelled settlements in the date range add their CommissionAmount.
        var commissioni = await settlements.SumAsync(s => (decimal?)s.CommissionAmount, ct) ?? 0;

        // Arguments follow the DTO's positional order, so swapping two decimals would still
        // compile.
        return new ConsignmentSummaryDto(remova, activeLots, dovuto, campionato, commissioni);
    }
}
