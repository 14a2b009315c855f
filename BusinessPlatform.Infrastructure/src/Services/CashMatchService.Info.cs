/*
 * Computes, for one day or, when isToday is set, from that day onward, how many sales invoices and
 * sales returns are not fully matched by money and the total unmatched amount of each. Invoices
 * and returns are narrowed by the caller's branch access and by the holder's user and warehouse.
 * Each invoice total is compared with its summed non-cancelled payments. Each return total is
 * compared with the net credit posted to financial-account ledgers by its journal entries.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// گزارش تطبیق نقد روزانه:
/// - برای هر فروش غیر-پیش‌نویس و ابطال‌نشدهٔ این کاربر/انبار/شعبه، مانده = GrandTotal − sum(payments.Amount WHERE OriginDocumentId == Id).
/// - برای هر برگشت فروش ابطال‌نشده، مانده = GrandTotal − جمع (Credit − Debit) سطرهای سند حسابداری برگشت روی حساب‌های مالی.
/// </summary>
public sealed partial class CashMatchService : ICashMatchService
{
    /// <summary>
    /// A null UserId or WarehouseId in holder, or a null FilterBranchId from the branch lookup,
    /// drops that filter, so one query shape serves both filtered and unfiltered cases.
    /// </summary>
    private async Task<DayInfo> InfoAsync(
        DateOnly date,
        bool isToday,
        Holder holder,
        CancellationToken ct = default)
    {
        var access = await _branch.GetAsync(ct);
        var branchFilter = access.FilterBranchId;
        var byUser = holder.UserId;
        var byStore = holder.WarehouseId;

        var invoiceQ = _db.SalesInvoices.AsNoTracking()
            .Where(i => byUser == null || i.CreatedByUserId == byUser)
            .Where(i => byStore == null || i.WarehouseId == byStore)
            .Where(i => (branchFilter == null || i.BranchId == branchFilter)
                        && (isToday ? i.Date >= date : i.Date == date)
                        && i.Status != DocumentStatus.Cancelled
                        && i.Status != DocumentStatus.Draft); // not cancelled, not draft

        // Only Id and GrandTotal are fetched, since nothing else is needed for the comparison.
        var sales = await invoiceQ
            .Select(i => new { i.Id, i.GrandTotal })
            .ToListAsync(ct);

        decimal unmatch = 0;
        int unmatchCount = 0;

        // هر فاکتور فروشی که جمع پرداخت‌هایش کمتر از مبلغ کل باشد.
        if (sales.Count > 0)
        {
            var ids = sales.Select(i => i.Id).ToList();
            // Payments without an OriginDocumentId cannot be tied to an invoice and are skipped;
            // grouping gives one summed amount per invoice.
            var paymentSums = await _db.Payments.AsNoTracking()
                .Where(p => p.OriginDocumentId != null
                            && ids.Contains(p.OriginDocumentId.Value)
                            && p.Status != DocumentStatus.Cancelled)
                .GroupBy(p => p.OriginDocumentId!.Value)
                .Select(g => new { Id = g.Key, Sum = g.Sum(x => x.Amount) })
                .ToListAsync(ct);
            var paymentMap = paymentSums.ToDictionary(x => x.Id, x => x.Sum);
            foreach (var i in sales)
            {
                // An invoice with no payments gets 0 from GetValueOrDefault, so its full
                // GrandTotal counts. Example: GrandTotal 100 with payments 60 and 30 leaves 10,
                // which is counted.
                var remaining = i.GrandTotal - paymentMap.GetValueOrDefault(i.Id);
                // The 0.005 tolerance ignores tiny rounding leftovers; overpayments give a
                // negative remainder and are never counted.
                if (remaining > 0.005M) { unmatch += remaining; unmatchCount++; }
            }
        }

        // برگشت‌های فروش که جریان عکس داشته باشند.
        var retQ = _db.SalesReturns.AsNoTracking()
            .Where(r => byUser == null || r.CreatedByUserId == byUser)
            .Where(r => byStore == null || r.WarehouseId == byStore)
            .Where(r => (branchFilter == null || r.BranchId == branchFilter)
                        && (isToday ? r.Date >= date : r.Date == date)
                        && r.Status != DocumentStatus.Cancelled);
        var returns = await retQ
            .Select(r => new { r.Id, r.GrandTotal })
            .ToListAsync(ct);

        decimal returnUnmatch = 0;
        int returnUnmatchCount = 0;

        if (returns.Count > 0)
        {
            // سند حسابداری برگشت با SourceDocumentType=SalesReturn روی حساب‌های مالی (money) بررسی می‌شود.
            var ids = returns.Select(r => (Guid?)r.Id).ToList();
            // IgnoreQueryFilters also takes in financial accounts that global filters would hide.
            // The query is not run here but is embedded as a subquery in the join below.
            var moneyLedgers = _db.FinancialAccounts.IgnoreQueryFilters()
                .Select(a => a.LedgerAccountId);

            // Credit minus Debit on money-account lines is the net money paid out for each return.
            var jeQ = _db.JournalLines.AsNoTracking()
                .Join(_db.JournalEntries.AsNoTracking(),
                    jl => jl.JournalEntryId,
                    je => je.Id,
                    (jl, je) => new { jl, je })
                .Where(x => x.je.SourceDocumentType == AllocationTargetType.SalesReturn
                    && ids.Contains(x.je.SourceDocumentId)
                    && moneyLedgers.Contains(x.jl.AccountId))
                .GroupBy(x => x.je.SourceDocumentId, x => x.jl)
                .Select(g => new { Id = g.Key, Out = g.Sum(x => x.Credit - x.Debit) });
            var jeRows = await jeQ.ToListAsync(ct);
            // Groups with a null SourceDocumentId are dropped so the dictionary can key on the
            // non-null Guid.
            var journalMap = jeRows.Where(x => x.Id.HasValue)
                .ToDictionary(x => x.Id!.Value, x => x.Out);

            foreach (var r in returns)
            {
                // Example: a return with GrandTotal 50 and money lines crediting 50 leaves 0, so
                // it is not counted.
                var remaining = r.GrandTotal - journalMap.GetValueOrDefault(r.Id);
                if (remaining > 0.005M) { returnUnmatch += remaining; returnUnmatchCount++; }
            }
        }

        // Amounts are converted with Money.ToPoisha while the counts pass through unchanged.
        return new DayInfo(
            Money.ToPoisha(unmatch),
            unmatchCount,
            Money.ToPoisha(returnUnmatch),
            returnUnmatchCount);
    }
}
