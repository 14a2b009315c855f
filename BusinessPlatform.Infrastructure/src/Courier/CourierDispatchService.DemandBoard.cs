/*
 * Serves the courier delivery list, the detail of a single delivery, and the settlement, invoice
 * and cash-flow summaries. The delivery list takes one of two data sources depending on the
 * query's tenant id. With no tenant, it reads demand-board collection requests and translates
 * their statuses into Chinese labels. With a tenant, it joins courier shipments to their jobs,
 * pages the rows, and adds per-job shipment counts and month-to-date money totals. The detail
 * lookup takes its tenant from the injected tenant context, and the settlement and cash-flow
 * figures come only from completed demand-board requests.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Application.DemandBoard;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.DemandBoard;
using BusinessPlatform.Application.Logistics;
using BusinessPlatform.Domain.Logistics;
using BusinessPlatform.Domain.Tenant;
using BusinessPlatform.Infrastructure.Logistics;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Courier;

/// <summary>
/// 社区快件分发与履约服务实现。
/// 承载后台端快件台账创建与明细导入、跨业务协同报运单自动化接单、案件流转推演与防并发越权越级核价、
/// 结算对账。
/// </summary>
public sealed partial class CourierDispatchService : ICourierDispatchService
{
    public async Task<Result<DeliveryPageDto>> GetDeliveriesAsync(DeliveryQuery query, CancellationToken ct = default)
    {
        // A TenantId of zero or below, for example 0, sends the query to the demand-board source.
        // Any positive id reads that tenant's courier shipments instead.
        if (query.TenantId <= 0)
            return await GetLegacyDeliveriesAsync(query, ct);

        return await GetTenantDeliveriesAsync(query, ct);
    }

    private async Task<Result<DeliveryPageDto>> GetLegacyDeliveriesAsync(DeliveryQuery query, CancellationToken ct)
    {
        // Page is forced to at least 1 and page size into 1..200. For example, Page 0 with
        // PageSize 500 becomes page 1 of 200 rows, and page 3 of 20 skips 40 rows.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Clamp(query.PageSize, 1, 200);

        var baseQuery = _dbContext.DemandBoardCollectionRequests.AsNoTracking();

        // Apply filters
        if (query.Status != null)
        {
            // Each label maps to one primary status, and "已签收" and "异常" also match Returned and
            // Cancelled. This mirrors the list mapping below, which shows those statuses under the
            // same labels.
            var status = ConvertToDemandBoardStatus(query.Status);
            string? altStatus = query.Status switch
            {
                "已签收" => DemandBoardCollectionRequestStatus.Returned,
                "异常" => DemandBoardCollectionRequestStatus.Cancelled,
                _ => null
            };
            baseQuery = baseQuery.Where(r => r.Status == status || (altStatus != null && r.Status == altStatus));
        }

        if (query.CustomerId != null)
            baseQuery = baseQuery.Where(r => r.EnterpriseId == query.CustomerId);

        // Count total
        var totalCount = await baseQuery.CountAsync(ct);

        // Fetch page data
        var requests = await baseQuery
            .OrderByDescending(r => r.CreatedAtUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // Map to list items
        var items = new List<DeliveryListItemDto>();
        // TrackingNo is built from the first eight characters of the Id's text. CourierPhone is
        // left empty and DeliveredAtUtc is null because these requests supply neither.
        foreach (var r in requests)
        {
            // The customer name falls back from the linked company's enterprise name to the source
            // company name, then to an empty string.
            var customerName = r.Company?.EnterpriseName ?? r.SourceCompanyName ?? "";
            items.Add(new DeliveryListItemDto(
                Id: r.Id,
                TrackingNo: r.Id.ToString()[..8],
                CustomerName: customerName,
                CourierName: r.AssignedOperatorName,
                CourierPhone: "",
                RecipientName: r.RequesterName,
                RecipientPhone: r.RequesterPhone,
                Status: r.Status switch
                {
                    var s when s == DemandBoardCollectionRequestStatus.PendingMatch => "待接",
                    var s when s == DemandBoardCollectionRequestStatus.Matched => "已接",
                    var s when s == DemandBoardCollectionRequestStatus.InProgress => "揽件中",
                    var s when s is DemandBoardCollectionRequestStatus.Completed or DemandBoardCollectionRequestStatus.Returned => "已签收",
                    var s when s is DemandBoardCollectionRequestStatus.Rejected or DemandBoardCollectionRequestStatus.Cancelled => "异常",
                    _ => "待接"
                },
                Amount: r.ExpectedAmount,
                OrderedAtUtc: r.CreatedAtUtc,
                DeliveredAtUtc: null));
        }

        // Both counts run on the already filtered query, so they follow the active status and
        // customer filters. The today query is skipped when nothing matched, and month money
        // fields stay at zero on this path.
        var summary = new DeliverySummaryDto(
            TodayCreated: totalCount > 0
                ? (int)await baseQuery.Where(r => r.CreatedAtUtc.Date == DateTimeOffset.UtcNow.Date).CountAsync(ct)
                : 0,
            InProgress: await baseQuery.Where(r => r.Status == DemandBoardCollectionRequestStatus.InProgress).CountAsync(ct),
            MonthReceivable: 0,
            MonthReceived: 0);

        var pageResult = new DeliveryPageDto(items, totalCount, page, pageSize, summary);
        return Result<DeliveryPageDto>.Success(pageResult);
    }

    private async Task<Result<DeliveryPageDto>> GetTenantDeliveriesAsync(DeliveryQuery query, CancellationToken ct)
    {
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Clamp(query.PageSize, 1, 200);

        // Both sides are limited to the tenant and to non-deleted rows, and the job Id is cast to
        // long? so it can match the nullable shipment JobId. Because this is an inner join, a
        // shipment without a job, or whose job is deleted, drops out.
        var baseQuery = _dbContext.CourierShipments.AsNoTracking()
            .Where(s => s.TenantId == query.TenantId && !s.IsDeleted)
            .Join(_dbContext.CourierJobs.Where(j => j.TenantId == query.TenantId && !j.IsDeleted),
                  s => s.JobId, j => (long?)j.Id,
                  (s, j) => new { Shipment = s, Job = j });
        // The keyword is trimmed and matched as a substring against the tracking number, shipment
        // number, job customer name and recipient name.
        if (!string.IsNullOrWhiteSpace(query.Keyword))
        {
            var kw = query.Keyword.Trim();
            baseQuery = baseQuery.Where(x =>
                x.Shipment.TrackingNo.Contains(kw) ||
                x.Shipment.ShipmentNo.Contains(kw) ||
                x.Job.CustomerName.Contains(kw) ||
                x.Shipment.RecipientName.Contains(kw));
        }
        // Unlike the demand-board path, the status is compared with the shipment status as given,
        // with no label conversion.
        if (query.Status is not null)
            baseQuery = baseQuery.Where(x => x.Shipment.Status == query.Status);
        if (query.CustomerId is not null)
            baseQuery = baseQuery.Where(x => x.Job.CustomerId == query.CustomerId);
        var totalCount = await baseQuery.CountAsync(ct);
        // Rows are ordered newest first by order time, falling back to creation time when no order
        // time is set.
        var rows = await baseQuery
            .OrderByDescending(x => x.Shipment.OrderedAtUtc ?? x.Shipment.CreatedAtUtc)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .ToListAsync(ct);
        // The counts cover every non-deleted shipment of each job on the page, regardless of the
        // list filters. A job with no entry gets 0 from GetValueOrDefault, and an empty page skips
        // the query.
        var jobIds = rows.Select(x => x.Shipment.JobId).Distinct().ToList();
        var usedCounts = jobIds.Count == 0
            ? new Dictionary<long?, int>()
            : await _dbContext.CourierShipments.AsNoTracking()
                .Where(s => jobIds.Contains(s.JobId) && !s.IsDeleted)
                .GroupBy(s => s.JobId)
                .Select(g => new { g.Key, C = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.C, ct);
        var items = rows.Select(x => CourierJobMapper.ToDeliverySummary(x.Job, x.Shipment,
            usedCounts.GetValueOrDefault(x.Shipment.JobId))).ToList();
        // Both bounds are UTC midnights. For example, at 10:00 UTC on day 15, today is day 15 at
        // 00:00 and monthStart is day 1 at 00:00.
        var today = new DateTimeOffset(DateTimeOffset.UtcNow.Date, TimeSpan.Zero);
        var monthStart = new DateTimeOffset(today.Year, today.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // Only jobs created this month with a positive balance are summed. For example, Amount 100
        // with 30 received adds 70, while a fully paid or overpaid job adds nothing.
        var monthReceivable = await _dbContext.CourierJobs.AsNoTracking()
            .Where(j => j.TenantId == query.TenantId && !j.IsDeleted
                        && j.CreatedAtUtc >= monthStart && (j.Amount - j.ReceivedAmount) > 0)
            .SumAsync(j => j.Amount - j.ReceivedAmount, ct);
        // These totals cover the whole tenant and ignore the keyword, status and customer filters.
        // InProgress counts shipments in "InTransit" or "OutForDelivery", and MonthReceived sums
        // payment records received since monthStart.
        var summary = new DeliverySummaryDto(
            TodayCreated: await _dbContext.CourierShipments.AsNoTracking()
                .CountAsync(s => s.TenantId == query.TenantId && !s.IsDeleted && s.CreatedAtUtc >= today, ct),
            InProgress: await _dbContext.CourierShipments.AsNoTracking()
                .CountAsync(s => s.TenantId == query.TenantId && !s.IsDeleted
                                 && (s.Status == "InTransit" || s.Status == "OutForDelivery"), ct),
            MonthReceivable: monthReceivable,
            MonthReceived: await _dbContext.CourierPaymentRecords.AsNoTracking()
                .Where(p => p.TenantId == query.TenantId && p.ReceiptAtUtc >= monthStart)
                .SumAsync(p => p.Amount, ct));
        return Result<DeliveryPageDto>.Success(new DeliveryPageDto(items, (int)totalCount, page, pageSize, summary));
    }

    /// <summary>
    /// The int id is widened to a job id, and the tenant comes from the tenant context, not from a
    /// query. A missing job returns a successful result holding null rather than a failure.
    /// </summary>
    public async Task<Result<BusinessPlatform.Application.Courier.DeliveryDto?>> GetDeliveryByIdAsync(int id, CancellationToken ct = default)
    {
        var jobId = (long)id;
        var t = _tenant.TenantId;

        var job = await _dbContext.CourierJobs.AsNoTracking()
            .FirstOrDefaultAsync(j => j.TenantId == t && !j.IsDeleted && j.Id == jobId, ct);
        if (job is null)
            return Result<BusinessPlatform.Application.Courier.DeliveryDto?>.Success(null);

        // Picks the job's newest shipment by order time or, failing that, creation time. The
        // result may be null.
        var shipment = await _dbContext.CourierShipments.AsNoTracking()
            .Where(s => s.TenantId == t && !s.IsDeleted && s.JobId == jobId)
            .OrderByDescending(s => s.OrderedAtUtc ?? s.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);

        // Events match either the job or the chosen shipment, newest first, capped at 20. When
        // there is no shipment, only job events are returned.
        var events = await _dbContext.CourierTrackingEvents.AsNoTracking()
            .Where(e => e.TenantId == t && (e.JobId == jobId || (shipment != null && e.ShipmentId == shipment.Id)))
            .OrderByDescending(e => e.OccurredAtUtc)
            .Take(20)
            .ToListAsync(ct);

        // The mapper builds the DTO, and `with` replaces its Events with the mapped tracking
        // entries.
        var dto = CourierJobMapper.ToDelivery(job, shipment) with { Events = events.Select(CourierJobMapper.ToTracking).ToList() };
        return Result<BusinessPlatform.Application.Courier.DeliveryDto?>.Success(dto);
    }

    /// <summary>
    /// Receivable stays 0. Received sums ExpectedAmount over Completed requests that have an
    /// amount, with a sum of no rows giving 0, and the overdue fields are fixed at zero.
    /// </summary>
    public async Task<Result<SettlementOverviewDto>> GetSettlementOverviewAsync(CancellationToken ct = default)
    {
        var totalReceivable = 0m;
        var totalReceived = _dbContext.DemandBoardCollectionRequests
            .Where(r => r.ExpectedAmount.HasValue && r.Status == DemandBoardCollectionRequestStatus.Completed)
            .Sum(r => r.ExpectedAmount) ?? 0m;

        var overview = new SettlementOverviewDto(
            TotalReceivable: totalReceivable,
            TotalReceived: totalReceived,
            OverduePending: 0,
            OverdueCount: 0,
            OverdueRatePct: 0);

        return Result<SettlementOverviewDto>.Success(overview);
    }

    /// <summary>
    /// Returns zero counts without touching the database.
    /// </summary>
    public async Task<Result<InvoiceSummaryDto>> GetInvoiceSummaryAsync(CancellationToken ct = default)
    {
        var summary = new InvoiceSummaryDto(
            Received: 0,
            Pending: 0,
            History: 0);

        return Result<InvoiceSummaryDto>.Success(summary);
    }

    public async Task<Result<CashFlowInsightDto>> GetCashFlowInsightAsync(CancellationToken ct = default)
    {
        // The window is the last 30 days from now. The average divides the total by 30 regardless
        // of how many days had activity, so 600 gives 20, and ReceivableToSpend repeats the total.
        var since = DateTimeOffset.UtcNow.AddDays(-30);
        var totalReceivable = _dbContext.DemandBoardCollectionRequests
            .Where(r => r.ExpectedAmount.HasValue && r.Status == DemandBoardCollectionRequestStatus.Completed
                        && r.CreatedAtUtc >= since)
            .Sum(r => r.ExpectedAmount) ?? 0m;

        var insight = new CashFlowInsightDto(
            AvgDailyAmount: totalReceivable / 30m,
            AvgOrders: 0,
            DailyBudget: null,
            ReceivableToSpend: totalReceivable,
            Period: "近30天");

        return Result<CashFlowInsightDto>.Success(insight);
    }

    /// <summary>
    /// Turns a Chinese list label into its primary demand-board status. "异常" maps to Rejected
    /// alone, and null or an unknown label gives null.
    /// </summary>
    private static string? ConvertToDemandBoardStatus(string? status)
    {
        return status switch
        {
            "待接" => DemandBoardCollectionRequestStatus.PendingMatch,
            "已接" => DemandBoardCollectionRequestStatus.Matched,
            "揽件中" => DemandBoardCollectionRequestStatus.InProgress,
            "已签收" => DemandBoardCollectionRequestStatus.Completed,
            "异常" => DemandBoardCollectionRequestStatus.Rejected,
            _ => null
        };
    }

    private sealed record FlatDeliveryRow(long JobId, long? ShipmentId, string? TrackingNo, string? ShipmentNo,
        string CustomerName, string? RecipientName, string? RecipientPhone, string? ShipmentStatus,
        decimal? ShipmentWeight, decimal? ShipmentVolume, decimal? SecondaryFreight, DateTimeOffset? OrderedAtUtc,
        decimal Amount);
}
