/*
 * Reads consignment settlements and open consignment lots for the caller's selected branch. Both
 * methods first check branch access, then read without change tracking. GetSettlementsAsync
 * filters, sorts, counts the whole filtered set, pages it, and fetches partner names for just the
 * returned rows in a second query. GetOpenConsignmentLotsAsync joins balances to stock and
 * products, keeps lots with remaining quantity, and resolves partner and product names in separate
 * lookups before numbering and aging each lot.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Consignment.Models;
using BusinessPlatform.Application.Hierarchy;
using BusinessPlatform.Application.Stock;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Stock;
using BusinessPlatform.Domain.Transfers;
using BusinessPlatform.Domain.Users;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    public async Task<PagedResult<SettlementListItem>> GetSettlementsAsync(
        ConsignmentSettlementQuery query, CancellationToken ct)
    {
        var access = await db.EnsureCurrentBranchAccessAsync(ct);

        IQueryable<ConsignmentSettlement> q = db.ConsignmentSettlements.AsNoTracking()
            .Where(s => s.BranchId == access.SelectedBranchId);

        if (query.Status.HasValue)
            q = q.Where(s => s.Status == query.Status.Value);

        // The filters combine with AND, so if Status is set to anything other than Draft, this
        // flag yields an empty result.
        if (query.PendingApprovalOnly)
            q = q.Where(s => s.Status == ConsignmentSettlementStatus.Draft);

        if (query.FromDate.HasValue)
            q = q.Where(s => s.PeriodFrom >= query.FromDate.Value);

        if (query.ToDate.HasValue)
        {
            // Only the upper bound goes through NormalizeBusinessDate; FromDate is compared as
            // given.
            var toDate = NormalizeBusinessDate(query.ToDate.Value);
            q = q.Where(s => s.PeriodTo <= toDate);
        }

        // SortBy is matched case-insensitively, but SortDirection must equal "asc" exactly; any
        // other value sorts descending. A null or unknown SortBy falls back to newest PeriodFrom
        // first.
        q = query.SortBy?.ToLowerInvariant() switch
        {
            "settlementdate" => query.SortDirection == "asc" ? q.OrderBy(s => s.PeriodFrom) : q.OrderByDescending(s => s.PeriodFrom),
            "netpay" => query.SortDirection == "asc" ? q.OrderBy(s => s.NetPayable) : q.OrderByDescending(s => s.NetPayable),
            _ => q.OrderByDescending(s => s.PeriodFrom)
        };

        // The count is taken before Skip and Take, so it covers every matching settlement. For
        // example, Page 3 with PageSize 20 skips 40 rows and returns rows 41 to 60.
        var totalCount = await q.CountAsync(ct);

        var settlements = await q
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync(ct);

        var partnerIds = settlements.Select(s => s.PartnerId).Distinct().ToList();
        var partners = await db.Users.AsNoTracking()
            .Where(u => partnerIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // A partner id with no matching user gets an empty name. The two flags at the end are true
        // only for Paid and Draft status.
        var items = settlements.Select(s => new SettlementListItem(
            s.Id,
            s.BranchId,
            s.PartnerId,
            partners.GetValueOrDefault(s.PartnerId, ""),
            s.PeriodFrom,
            s.PeriodTo,
            s.Status.ToString(),
            s.GrossSaleAmount,
            s.HarajAmount,
            s.AdvanceAmount,
            s.NetPayable,
            s.Status == ConsignmentSettlementStatus.Paid,
            s.Status == ConsignmentSettlementStatus.Draft
        )).ToList();

        return new PagedResult<SettlementListItem>(totalCount, items);
    }

    public async Task<IReadOnlyList<OpenLotDto>> GetOpenConsignmentLotsAsync(
        Guid? productId, Guid? variantId, CancellationToken ct)
    {
        var access = await db.EnsureCurrentBranchAccessAsync(ct);

        // Fetch raw data from DB
        var balances = await (
            from p in db.ConsignmentBalances.AsNoTracking()
            join s in db.ConsignmentStocks.AsNoTracking() on p.ConsignmentStockId equals s.Id
            join prod in db.Products.AsNoTracking() on s.ProductId equals prod.Id
            where p.BranchId == access.SelectedBranchId
            where (p.ConsignedQty - p.SoldQty - p.ReturnedQty) > 0
            where productId == null || s.ProductId == productId
            where variantId == null || s.VariantId == variantId
            orderby p.PartnerId, p.ReceiveDate, p.Id
            select new
            {
                // Open quantity is consigned minus sold minus returned. The where clause above
                // already guarantees it is positive.
                p.Id,
                p.PartnerId,
                s.ProductId,
                s.VariantId,
                p.ReceiveDate,
                OpenQty = (p.ConsignedQty - p.SoldQty - p.ReturnedQty),
                p.ConsignmentStockId
            }
        ).ToListAsync(ct);

        var partnerIds = balances.Select(b => b.PartnerId).Distinct().ToList();
        var productIds = balances.Select(b => b.ProductId).Distinct().ToList();

        var partners = await db.Users.AsNoTracking()
            .Where(u => partnerIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // A product missing from this lookup gives empty names and a null code in the result.
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.NameUz, p.NameRu, p.Code }, ct);

        // Calculate Age (FIFO Order def)
        var lots = balances.Select((b, i) =>
        {
            // Age is counted in whole days from midnight of the receive date to the current UTC
            // time, then clamped to 0–90. A lot received 120 days ago reports 90, and a future
            // receive date reports 0.
            var age = (DateTime.UtcNow - b.ReceiveDate.ToDateTime(TimeOnly.MinValue)).Days;
            if (age > 90) age = 90;
            if (age < 0) age = 0;

            // The fifo number i + 1 follows the query order of partner, receive date and id across
            // the whole list. It does not restart for each partner.
            return new OpenLotDto(
                b.Id,
                b.PartnerId,
                partners.GetValueOrDefault(b.PartnerId, ""),
                b.ProductId,
                products.GetValueOrDefault(b.ProductId)?.NameUz ?? "",
                products.GetValueOrDefault(b.ProductId)?.NameRu ?? "",
                products.GetValueOrDefault(b.ProductId)?.Code,
                b.VariantId,
                b.ReceiveDate,
                b.OpenQty,
                b.OpenQty,
                age,
                i + 1, // FifoOrder
                b.ConsignmentStockId
            );
        }).ToList();

        return lots;
    }
}
