/*
 * Builds a read-only summary for one owner across their non-deleted businesses: one shop-id query
 * feeds three sequential database queries, whose results fill one DTO with zeros when nothing
 * matches.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Account-Records 总览：服务端权威计数。
/// IgnoreQueryFilters + 显式按店主名下店铺集合过滤,
/// 返回本店主名下账本的全量统计;无 mutation。
/// </summary>
public sealed class AccountRecordSummary(AppDbContext db) : IAccountRecordSummary
{
    public async Task<AccountRecordSummaryDto> GetAsync(Guid ownerUserId, CancellationToken ct)
    {
        // Deferred; each later query embeds it as a subquery.
        var shops = db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.OwnerUserId == ownerUserId && !b.IsDeleted)
            .Select(b => b.Id);

        // Grouping on a constant gives one aggregate row, or null when no invoice matches;
        // statuses 9 and 0 are excluded.
        var countAndTotal = await db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => shops.Contains(i.BusinessId) && (int)i.Status != 9 && (int)i.Status != 0)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Total = g.Sum(i => i.GrandTotal) })
            .SingleOrDefaultAsync(ct);

        var debtorCount = await db.Products.IgnoreQueryFilters().AsNoTracking()
            .CountAsync(p => shops.Contains(p.BusinessId) && !p.IsDeleted, ct);

        // A balance of 0.004 is skipped and 0.01 is counted; the nullable sum yields 0 when no
        // rows match.
        var receivables = await db.Parties.IgnoreQueryFilters().AsNoTracking()
            .Where(p => shops.Contains(p.BusinessId) && !p.IsDeleted && !p.IsSystemWalkIn && p.Balance > 0.005m)
            .SumAsync(p => (decimal?)p.Balance, ct) ?? 0m;

        return new AccountRecordSummaryDto(
            countAndTotal?.Count ?? 0,
            countAndTotal?.Total ?? 0m,
            debtorCount,
            receivables);
    }
}
