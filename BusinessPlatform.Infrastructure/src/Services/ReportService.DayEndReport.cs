/*
 * Assembles a day-end report for a date range, optionally narrowed to one seller, with each
 * section computed only when its scope flag is set and left null otherwise. Queries run one after
 * another, after branch scoping and seller resolution, and feed the DayEndReport record.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<DayEndReport> DayEndAsync(
        DateOnly from, DateOnly to, string? sellerKey, bool isSelfOnly, DashboardScope scope, CancellationToken ct)
    {
        // Awaited first, so every section query below starts only after it completes.
        await ScopeBranchAsync(ct);
        var seller = await ResolveSellerAsync(sellerKey, ct);
        // The title is looked up only when a specific seller resolved; otherwise it stays null.
        var title = seller.Any ? await SellerNameAsync(seller, ct) : null;
        var sales = scope.Sales ? await DayEndSalesAsync(from, to, seller, ct) : null;
        var dues = scope.Payments ? await DayEndDuesAsync(from, to, seller, ct) : null;
        var purchases = scope.Purchases ? await DayEndPurchasesAsync(from, to, seller, ct) : null;
        var cashbook = scope.Expenses ? await DayEndCashbookAsync(from, to, seller, ct) : null;
        // Accounts and cash match both run for either Cash or Payments scope, with scope.Cash
        // passed along.
        var accounts = (scope.Cash || scope.Payments)
            ? await DayEndAccountsAsync(from, to, seller, scope.Cash, ct)
            : null;
        var cashMatch = (scope.Cash || scope.Payments)
            ? await DayEndCashMatchAsync(from, to, seller, scope.Cash, ct)
            : null;
        // P&L has no per-seller accounting (invoice lines carry no seller) and
        // isn't branch scoped — owner/admin global reads only
        decimal? netProfit = scope.Profit && !seller.Any && !isSelfOnly
            ? (await ProfitAndLossAsync(from, to, ct)).NetProfit
            : null;
        // a seller already sees their own day in the table below — only the
        // owner/admin roll-up needs the per-seller breakdown
        var bySeller = !isSelfOnly && scope.Sales
            ? await DayEndSellersAsync(from, to, scope.Payments, ct)
            : null;
        // Sections skipped by scope reach the report as null.
        return new DayEndReport(from, to, sellerKey, title, isSelfOnly,
            sales, dues, purchases, cashbook, accounts, netProfit, bySeller, cashMatch);
    }
}
