/*
 * Builds a tenant's report records: top parties, a transaction feed, a trial balance and a VAT
 * return. Most methods clamp the requested row count, hand the querying to ReportQueries through
 * the shared ctx, and copy the results into report records. The feed runs its queries in order,
 * because the first result supplies the dispatch, source and item SKU ids that the three lookups
 * take. The VAT return is built here by reading invoice and purchase lines and grouping them by
 * VAT rate.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<TopPartiesReport> GetTopPartiesAsync(
        Guid tenantId, DateOnly? from, DateOnly? to, int take, CancellationToken ct)
    {
        // The row count is kept between 1 and 50, so a take of 0 becomes 1 and a take of 200
        // becomes 50.
        var takeClamped = Math.Clamp(take, 1, 50);
        var rows = await ReportQueries.TopPartiesAsync(ctx!, tenantId, from, to, DateOnly.MinValue, takeClamped, ct);

        return new TopPartiesReport(rows.Sales, rows.Receivables, rows.Purchases, rows.Payables);
    }

    public async Task<TxnFeedReport> GetTxnFeedAsync(
        Guid tenantId, DateOnly from, DateOnly to, DashboardScope scope, Guid? accountId, int take, CancellationToken ct)
    {
        // The feed allows up to 100 rows; a negative take becomes 1.
        var takeClamped = Math.Clamp(take, 1, 100);

        var data = await ReportQueries.TxnFeedAsync(ctx!, tenantId, from, to, scope, accountId, takeClamped, ct);
        // Each lookup is awaited before the next starts, so no two queries run at once on the same
        // EF Core context.
        var couriers = await ReportQueries.LoadCourierParcelsAsync(ctx!, tenantId, data.DispatchIds, ct);
        var sources = await ReportQueries.LoadCapitalSourcesAsync(ctx!, tenantId, data.SourceIds, ct);
        var sku = await ReportQueries.LoadSkuCodesAsync(ctx!, tenantId, data.ItemSkuIds, ct);

        return new TxnFeedReport(
            data.Sales,
            data.Purchases,
            data.Receipts,
            data.Payments,
            data.AgentTxns,
            data.Cashbook,
            data.Assets,
            data.Equity,
            data.Expenses,
            data.Investments,
            data.Payrolls,
            data.LeaveDeducts,
            couriers,
            sources,
            sku);
    }

    public async Task<TrialBalanceReport> GetTrialBalanceAsync(Guid tenantId, DateOnly asOf, CancellationToken ct)
    {
        var rows = await ReportQueries.TrialBalanceAsync(ctx!, tenantId, asOf, ct);

        var compactRows = rows
            .Select(r => new TrialBalanceRow(
                r.AccountId,
                r.Code,
                r.Name,
                r.Debit,
                r.Credit))
            .ToList();

        // The totals are sums over the rows, so an empty result gives zero debit and zero credit.
        return new TrialBalanceReport(asOf, compactRows, compactRows.Sum(r => r.Debit), compactRows.Sum(r => r.Credit));
    }

    public async Task<VatReturnReport> GetVatReturnAsync(
        Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var outputVat = 0m;
        var inputVat = 0m;

        // Output VAT comes from sales lines and input VAT from purchase lines; the flag picks the
        // branch in BuildVatDetailsAsync.
        var outputVatLines = await BuildVatDetailsAsync(tenantId, from, to, true, ct);
        outputVat = outputVatLines.Sum(r => r.VatAmount);

        var inputVatLines = await BuildVatDetailsAsync(tenantId, from, to, false, ct);
        inputVat = inputVatLines.Sum(r => r.VatAmount);

        // Net VAT is output minus input, so 150 output and 40 input gives 110; a negative value
        // means input exceeds output.
        return new VatReturnReport(
            from, to, outputVat, inputVat,
            outputVat - inputVat,
            outputVatLines.Sum(r => r.BaseAmount),
            inputVatLines.Sum(r => r.BaseAmount),
            outputVatLines,
            inputVatLines);
    }

    private async Task<List<BusinessPlatform.Application.Reports.VatRateRow>> BuildVatDetailsAsync(
        Guid tenantId, DateOnly fromDate, DateOnly toDate, bool salesLines, CancellationToken ct)
    {
        if (salesLines)
        {
            // Only confirmed invoices with a serial number count, and both date bounds are
            // inclusive. A null VatRate counts as 0, so those lines land in the 0% group. For
            // example, 10 units at 20 with a rate of 15 gives a base of 200 and a tax of 30.
            var outputLines = await ctx.Set<BusinessPlatform.Domain.Invoices.InvoiceLine>()
                .AsNoTracking()
                .Where(l => l.TenantId == tenantId)
                .Where(l => l.Invoice!.DocumentStatus == DocumentStatus.Confirmed)
                .Where(l => l.Invoice!.SerialNo != null)
                .Where(l => l.Invoice!.InvoiceDate >= fromDate && l.Invoice.InvoiceDate <= toDate)
                .Select(l => new
                {
                    Rate = l.VatRate ?? 0m,
                    BaseAmount = l.InPrice * l.OrderQty,
                    LineTax = (l.InPrice * l.OrderQty) * ((l.VatRate ?? 0m) / 100m),
                })
                .ToListAsync(ct);
            var outputVatLines = new List<VatRateRow>();
            // Grouping runs in memory after the query, giving one row per distinct rate in
            // ascending rate order. No matching lines gives an empty list.
            foreach (var grp in outputLines.GroupBy(l => l.Rate).OrderBy(g => g.Key))
            {
                var bs = grp.Sum(l => l.BaseAmount);
                var vt = grp.Sum(l => l.LineTax);
                // The last value is the gross amount, base plus tax, so 200 and 30 gives 230.
                outputVatLines.Add(new VatRateRow("Out", grp.Key, bs, vt, bs + vt));
            }
            return outputVatLines;
        }

        // Purchase bills count only when confirmed and with no ExclusionReason. VatRate is used
        // directly here, with no null fallback.
        var inputLines = await ctx.Set<BusinessPlatform.Domain.Invoices.PurchaseLine>()
            .AsNoTracking()
            .Where(l => l.TenantId == tenantId)
            .Where(l => l.PurchaseBill!.DocumentStatus == DocumentStatus.Confirmed && l.PurchaseBill.ExclusionReason == null)
            .Where(l => l.PurchaseBill!.PurchaseDate >= fromDate && l.PurchaseBill.PurchaseDate <= toDate)
            .Select(l => new
            {
                Rate = l.VatRate,
                BaseAmount = l.PurchasePrice * l.Qty,
                LineTax = (l.PurchasePrice * l.Qty) * (l.VatRate / 100m),
            })
            .ToListAsync(ct);
        var inputVatLines = new List<VatRateRow>();
        foreach (var grp in inputLines.GroupBy(l => l.Rate).OrderBy(g => g.Key))
        {
            var bs = grp.Sum(l => l.BaseAmount);
            var vt = grp.Sum(l => l.LineTax);
            // Input rows use the same layout as output rows, told apart by the "In" label.
            inputVatLines.Add(new VatRateRow("In", grp.Key, bs, vt, bs + vt));
        }
        return inputVatLines;
    }
}
