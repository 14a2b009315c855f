using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Financial reports — tenant + branch scoped at the query level.</summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Every register total is the plain sum of its row column, so the footer always matches the
    /// grid.
    /// </summary>
    private static DocumentRegisterReport BuildRegister(DateOnly from, DateOnly to,
        List<DocumentRegisterRow> rows) =>
        new(from, to, rows,
            rows.Sum(r => r.SubTotal), rows.Sum(r => r.Discount), rows.Sum(r => r.Tax),
            rows.Sum(r => r.GrandTotal), rows.Sum(r => r.Paid), rows.Sum(r => r.Due),
            rows.Sum(r => r.Charges), rows.Sum(r => r.RoundOff), rows.Sum(r => r.Reimbursable));

    // ---------- Register reports (one tagged grid) ----------

    /// <summary>The purchase/sales return registers. Figures come from the return header only.</summary>
    public async Task<ReturnRegisterReport> ReturnRegisterAsync(bool sales, DateOnly from,
        DateOnly to, CancellationToken ct)
    {
        // The branch scope is set before any query is built, so every query below sees only the
        // current branch.
        await ScopeBranchAsync(ct);
        // The date bounds are whole UTC days from 00:00 on from to the last tick of to, inclusive
        // at both ends.
        var lo = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var hi = new DateTimeOffset(to.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero);

        List<ReturnRegisterRow> rows;
        if (sales) {
            // The outstanding column is RestockingFee + ExchangeBalanceDue − ExchangeCreditDue −
            // RefundPaid. For example, 10 + 0 − 0 − 50 gives −40.
            rows = [.. await _db.SalesReturns.AsNoTracking()
                .Where(r => r.ReturnDate >= lo && r.ReturnDate <= hi && r.StockOnly)
                .OrderByDescending(r => r.ReturnDate).ThenByDescending(r => r.Id)
                .Select(r => new ReturnRegisterRow(
                    r.Id, r.InvoiceNumber, r.ReturnDate, r.Status, r.OriginalDocNumber,
                    r.Customer != null ? r.Customer.Name : null, null,
                    r.SubTotal, r.Discount, r.Tax, r.GrandTotal,
                    r.RestockingFee + r.ExchangeBalanceDue - r.ExchangeCreditDue - r.RefundPaid,
                    r.RefundPaid))
                .ToListAsync(ct)];
        } else {
            // Purchase returns carry no discount, so 0 is used. The outstanding column is
            // CreditReceived + ExchangeCreditDue − ExchangeBalanceDue − RefundReceived.
            rows = [.. await _db.PurchasesReturns.AsNoTracking()
                .Where(r => r.ReturnDate >= lo && r.ReturnDate <= hi && r.StockOnly)
                .OrderByDescending(r => r.ReturnDate).ThenByDescending(r => r.Id)
                .Select(r => new ReturnRegisterRow(
                    r.Id, r.PurchaseNumber, r.ReturnDate, r.Status, r.OriginalDocNumber,
                    null, r.Vendor != null ? r.Vendor.Name : null,
                    r.SubTotal, 0m, r.Tax, r.GrandTotal,
                    r.CreditReceived + r.ExchangeCreditDue - r.ExchangeBalanceDue - r.RefundReceived,
                    r.RefundReceived))
                .ToListAsync(ct)];
        }
        // The totals are sums over the fetched rows, so an empty range gives all zeros.
        return new ReturnRegisterReport(from, to, sales, rows,
            rows.Sum(r => r.SubTotal), rows.Sum(r => r.Discount), rows.Sum(r => r.Tax),
            rows.Sum(r => r.GrandTotal), rows.Sum(r => r.Settled));
    }

    /// <summary>The one flat grid over every transaction — invoices, vouchers (incl. produced),
    /// receipts, cashbook entries. Figures are taken as stored, not recomputed.</summary>
    public async Task<AllTxnReport> AllTransactionsAsync(DateOnly from, DateOnly to,
        CancellationToken ct)
    {
        // The invoice, voucher and receipt filters compare DateOnly fields directly, while returns
        // and cashbook entries are compared on timestamps.
        await ScopeBranchAsync(ct);
        var lo = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var hi = new DateTimeOffset(to.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero);
        var mapped = new List<AllTxnRow>();

        // INVOICES + their reversals (proformas excluded).
        var regInvoices = _db.SalesInvoices.Where(i => i.InvoiceType != SalesInvoiceType.Proforma);
        // Only the change-tracker's loaded settings are checked, so no query runs here. Drafts are
        // kept only when a loaded setting is IFRS, yet the status filter below still keeps only
        // Completed and Cancelled.
        if (!_db.TenantSettings.Local.Any(s => s.AccountingFramework == AccountingFramework.Ifrs))
            regInvoices = regInvoices.Where(i => i.Status != DocStatus.Draft);
        var invRows = await regInvoices
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate <= to
                && (i.Status == DocStatus.Completed || i.Status == DocStatus.Cancelled))
            .Select(i => new AllTxnRow("Invoice", i.Id, i.InvoiceNumber, i.InvoiceDate, null,
                i.Status, i.Customer != null ? i.Customer.Name : null, null,
                i.SubTotal, i.DiscountAmount, i.TaxAmount, i.GrandTotal,
                i.GrandTotal - i.ReceiptsSettled - i.CreditNotesSettled, null, null, null,
                i.CreationDateTime))
            .ToListAsync(ct);
        // This grid takes only returns with StockOnly false, which is the opposite of the return
        // register, so one return never shows in both.
        var retRows = await _db.Set<SalesReturn>()
            .Where(r => r.ReturnDate >= lo && r.ReturnDate <= hi && r.Status != DocStatus.Draft
                && r.StockOnly == false)
            .Select(r => new AllTxnRow("SalesReturn", r.Id, r.InvoiceNumber, r.ReturnDate,
                r.OriginalDocNumber, r.Status,
                r.Customer != null ? r.Customer.Name : null, null,
                (decimal?)r.SubTotal, (decimal?)r.Discount, (decimal?)r.Tax,
                (decimal?)r.GrandTotal, (decimal?)null, (decimal?)null,
                (decimal?)null, (decimal?)null, (decimal?)null, r.CreationDateTime))
            .ToListAsync(ct);

        // VOUCHERS (+ produced invoices).
        var dbt = DbtOrFilter();
        // Display subject per voucher: its first line's item, account or description.
        var voucherSubject = _db.VoucherLineEffects
            .FromSql($"""
                SELECT DISTINCT ON (l."VoucherId")
                       l."VoucherId" AS "VoucherId",
                       COALESCE(i."Name", a."Name", l."Description") AS "Subject",
                       c."Name" AS "CounterpartyName",
                       NULL::boolean AS "IsValue",
                       NULL::boolean AS "IsAmount",
                       NULL::boolean AS "IsSource",
                       NULL::double precision AS "Qty",
                       NULL::numeric AS "Rate",
                       NULL::boolean AS "IsAccrual",
                       l."GlAccountId" AS "GlAccountId",
                       NULL::boolean AS "IsBalanceSheet"
                FROM {UnqualifiedSql(_db.Set<VoucherLine>())} l
                LEFT JOIN {UnqualifiedSql(_db.Products)} i ON i."Id" = l."ItemId"
                LEFT JOIN {UnqualifiedSql(_db.GlAccounts)} a ON a."Id" = l."GlAccountId"
                LEFT JOIN {UnqualifiedSql(_db.Customers)} c ON c."Id" = l."UserId"
                ORDER BY l."VoucherId", l."OrderNo"
                """)
            .Select(v => new { v.VoucherId, Subject = v.Subject!, v.CounterpartyName });
        // Reversal vouchers are left out, and Settled sums only allocations aimed at this voucher.
        // With no allocations Settled is 0, so the outstanding amount equals GrandTotal.
        var vouchers = _db.Vouchers
            .Where(v => v.VoucherDate >= from && v.VoucherDate <= to && v.Mode != VoucherMode.Reversal)
            .Select(v => new
            {
                v.Id, v.VoucherNo, v.VoucherDate, v.DocumentNumber, v.Mode, v.Status,
                v.Subtype, v.SubTotal, v.DiscountAmount, v.TaxAmount, v.AdjustmentAmount,
                v.GrandTotal, v.CreationDateTime,
                Settled = DbtOrFilter()
                    .Where(s => s.AllocationTargetType
                            == AllocationTargetType.VoucherTransaction
                        && s.AllocationTargetId == v.Id)
                    .Sum(s => (decimal?)s.AllocatedAmount) ?? 0m,
            });
        // The subject comes from the voucher's first line by OrderNo, through DISTINCT ON. A
        // Standard voucher with no lines falls back to TitleCase of its subtype, and every other
        // mode uses VoucherTitle.
        var vchRows = await (from v in vouchers
                             let subj = voucherSubject.FirstOrDefault(s => s.VoucherId == v.Id)
                             select new AllTxnRow(
                                v.Mode == VoucherMode.Produced ? "ProducedInvoice" : "Voucher",
                                v.Id, v.VoucherNo, v.VoucherDate,
                                v.Mode == VoucherMode.Produced ? v.DocumentNumber : null,
                                v.Status,
                                subj != null ? subj.CounterpartyName : null,
                                v.Mode == VoucherMode.Standard
                                    ? (subj != null ? subj.Subject : TitleCase(v.Subtype))
                                    : VoucherTitle(v.Subtype),
                                v.SubTotal, v.DiscountAmount, v.TaxAmount, v.AdjustmentAmount,
                                v.GrandTotal, v.GrandTotal - v.Settled, null,
                                dbt.Where(s => s.AllocationTargetType
                                        == AllocationTargetType.VoucherTransaction
                                    && s.AllocationTargetId == v.Id)
                                   .Any(s => s.AllocationRelation == AllocationRelation.PaymentTo),
                                null, null, v.CreationDateTime))
                                        .ToListAsync(ct);

        // RECEIPTS / PAYMENTS
        var recRows = await _db.Receipts
            .Where(r => r.ReceiptDate >= from && r.ReceiptDate <= to && r.Status != DocStatus.Draft)
            .Select(r => new AllTxnRow(r.VoucherType == VoucherType.Receipt ? "Receipt" : "Payment",
                r.Id, r.ReceiptNumber, r.ReceiptDate, null, r.Status,
                r.Customer != null ? r.Customer.Name : r.Vendor != null ? r.Vendor.Name : null, null,
                r.AmountReceived, 0m, 0m, r.AmountReceived,
                r.AmountReceived - r.Allocated, null,
                r.VoucherType == VoucherType.Payment, null, null, r.CreationDateTime))
            .ToListAsync(ct);

        // CASHBOOK (not Bill/VendorAdvance — the bill IS the expense, counting it again doubles).
        // Filtered by the tenant's local day.
        await ScopeBranchAsync(ct);
        // The cashbook is filtered on the tenant's local day rather than on UTC.
        var tzId = await _db.GetTenantTimeZoneIdAsync(ct);
        // The offset is taken for the current instant, not for each entry's date, so a
        // daylight-saving change inside the range does not change which SQL branch runs.
        var tzOff = ResolveTimeZone(tzId).GetUtcOffset(DateTime.UtcNow);
        var fromLocal = from.ToDateTime(TimeOnly.MinValue);
        var toLocal = to.ToDateTime(TimeOnly.MaxValue);
        var cashEligible = new[] {
            CashbookEntrySubtype.DirectPurchase, CashbookEntrySubtype.Buying,
            CashbookEntrySubtype.AssetPurchase, CashbookEntrySubtype.DepreciationExpense };
        // The two SQL texts differ only in how "CreatedDateTime" is shifted into the tenant zone.
        // A non-negative current offset uses one AT TIME ZONE, and a negative offset first reads
        // the value as UTC and then converts. Either way the result is compared with the local-day
        // bounds fromLocal and toLocal.
        var cashSource = tzOff.TotalSeconds >= 0
            ? _db.CashbookEntries.FromSql($"""
                SELECT e.*
                FROM {UnqualifiedSql(_db.Set<CashbookEntry>())} e
                WHERE e."Mode" = 0 AND e."Status" <> 0 AND e."Subtype" <> 9
                  AND e."EntryKind" = 0
                  AND (e."CreatedDateTime" at time zone {tzId}) >= {fromLocal}
                  AND (e."CreatedDateTime" at time zone {tzId}) <= {toLocal}
                """)
            : _db.CashbookEntries.FromSql($"""
                SELECT e.*
                FROM {UnqualifiedSql(_db.Set<CashbookEntry>())} e
                WHERE e."Mode" = 0 AND e."Status" <> 0 AND e."Subtype" <> 9
                  AND e."EntryKind" = 0
                  AND (e."CreatedDateTime" at time zone 'UTC' at time zone {tzId}) >= {fromLocal}
                  AND (e."CreatedDateTime" at time zone 'UTC' at time zone {tzId}) <= {toLocal}
                """);
        // Vendor advances are dropped. An expenditure entry is kept only when its expense category
        // is in cashEligible, and all other subtypes pass.
        var cashRows = await cashSource
            .Where(e => e.Subtype != CashbookEntrySubtype.VendorAdvance
                     && (e.Subtype != CashbookEntrySubtype.Expenditure || cashEligible.Contains(e.ExpenseCategory)))
            .Select(e => new AllTxnRow(
                e.TransactionType == TransactionType.In ? "CashReceipt" : "CashPayment",
                e.Id, e.VoucherNo, e.EffectiveDateTime, e.DocumentNumber, e.Status,
                e.RelationUser != null ? e.RelationUser.Name : null,
                ((CashbookEntrySubtype?)e.Subtype).ToString() ?? "-",
                e.BaseAmount, 0m, 0m, e.BaseAmount,
                e.OutstandingAmount ?? 0m, null, null, null,
                e.EffectiveDateTime))
            .ToListAsync(ct);

        mapped.AddRange(invRows); mapped.AddRange(retRows); mapped.AddRange(vchRows);
        mapped.AddRange(recRows); mapped.AddRange(cashRows);
        // The rows from all sources are merged in memory and sorted by date only. Rows that share
        // a date keep their insertion order, because OrderBy is a stable sort.
        var rows = mapped.OrderBy(r => r.Date).ToList();
        return new AllTxnReport(from, to, rows,
            rows.Sum(r => r.SubTotal), rows.Sum(r => r.Discount), rows.Sum(r => r.Tax),
            rows.Sum(r => r.GrandTotal));
    }

    /// <summary>
    /// This returns an unexecuted query, and each given argument adds one filter. A null argument
    /// adds no filter at all.
    /// </summary>
    private async Task<IQueryable<StockMovement>> FilteredMovementsAsync(Guid? productId,
        Guid? warehouseId, StockMovementType? type, DateOnly? from, DateOnly? to,
        CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        IQueryable<StockMovement> q = _db.StockMovements.AsNoTracking();
        if (productId is Guid pid)
            q = q.Where(m => m.ProductId == pid);
        // A null store scope means no warehouse restriction.
        var stores = StoreScope(warehouseId);
        if (stores != null)
            q = q.Where(m => stores.Contains(m.WarehouseId));
        if (type is StockMovementType t)
            q = q.Where(m => m.MovementType == t);
        if (from is DateOnly f)
        {
            // The from bound is inclusive from midnight UTC.
            var fUtc = new DateTimeOffset(f.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            q = q.Where(m => m.OccurredAtUtc >= fUtc);
        }
        if (to is DateOnly d)
        {
            // TimeOnly.MaxValue makes the to day fully inclusive in UTC.
            var tUtc = new DateTimeOffset(d.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero);
            q = q.Where(m => m.OccurredAtUtc <= tUtc);
        }
        return q;
    }

    /// <summary>Weighted least-squares line through (xs, ys); returns slope and intercept.</summary>
    private static (double, double) WeightedFit(double[] xs, double[] ys, double[] ws)
    {
        // When the weights sum to zero or less, or there are no points, the result is a flat line
        // at the plain mean of ys, or 0 when ys is empty. The arrays are assumed to be of equal
        // length.
        var wSum = ws.Sum();
        if (wSum <= 0 || xs.Length == 0)
            return (0, ys.Length != 0 ? ys.Average() : 0);
        // These are the weighted means. With xs 0,1,2, ys 1,3,5 and weights 1,1,1, xMean is 1 and
        // yMean is 3.
        var xMean = xs.Zip(ws, (x, w) => x * w).Sum() / wSum;
        var yMean = ys.Zip(ws, (y, w) => y * w).Sum() / wSum;
        double num = 0, den = 0;
        for (var i = 0; i < xs.Length; i++)
        {
            var dx = xs[i] - xMean;
            // In that example num = 2 + 0 + 2 = 4 and den = 1 + 0 + 1 = 2, so the slope is 2.
            num += ws[i] * dx * (ys[i] - yMean);
            den += ws[i] * dx * dx;
        }
        // When all x values are equal, den is 0, and a flat slope is used instead of dividing by
        // zero.
        var slope = den == 0 ? 0 : num / den;
        // An infinite or NaN slope, for example from extreme values, is forced to 0.
        if (!double.IsFinite(slope))
            slope = 0;
        // The intercept makes the line pass through the weighted mean point. In the example it is
        // 3 − 2·1 = 1.
        return (slope, yMean - slope * xMean);
    }
}
