/*
 * Builds one page of the courier deliveries table and a summary of counts for the same date window
 * and Courier filter. The table joins two queries: invoices still waiting to be dispatched, and
 * consignments matched to an invoice. Both queries share one flat row shape so they can be
 * concatenated in the database. The tab picks which source is used, search terms narrow it
 * further, and the page is sorted and sliced in SQL. Tracking links are added in memory
 * afterwards. The summary runs on its own query and never sees the search.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Courier;

public sealed partial class CourierDispatchService : ICourierDispatchService
{
    /// <summary>
    /// Returns the gate's result unchanged when the gate blocks. Otherwise it runs the summary
    /// query first, then the count and page queries for the table, so one call makes three database
    /// round trips.
    /// </summary>
    public async Task<Result<DeliveryPageDto>> DeliveriesAsync(DeliveryQuery query, CancellationToken ct)
    {
        // A non-null gate result is an early exit, so nothing is queried when access is denied.
        var gate = await GateAsync(ct);
        if (gate is not null) return gate.Value;

        // Out-of-range sizes are clamped, not rejected: PageSize 0 becomes 1 and 500 becomes 100.
        var pageSize = Math.Clamp(query.PageSize, 1, 100);
        var page = Math.Max(1, query.Page);
        // An empty tab means "to-send". A tab not in the switch below also ends up on the
        // undispatched rows.
        var tab = string.IsNullOrWhiteSpace(query.Tab) ? "to-send" : query.Tab.Trim().ToLowerInvariant();

        CourierProvider? provider = null;
        // Parsing ignores case. A value that doesn't parse leaves provider null, so an unknown
        // courier name drops the Courier filter instead of failing.
        if (!string.IsNullOrWhiteSpace(query.Provider) && Enum.TryParse<CourierProvider>(query.Provider.Trim(), true, out var parsed))
            provider = parsed;

        // Dispatched "matrix" = courier-side counts, over the same date window and Courier filter but NOT the
        // search (a table filter, not segmentation). Invoice side is "to send".
        var matrixUndisp = db.SalesInvoices.AsNoTracking()
            .Where(inv => inv.DeliveryStage != null && inv.DeliveryStage < DeliveryStage.Shipped && inv.Status != DocumentStatus.Cancelled
                          && !db.CourierConsignments.Any(c => c.MatchedInvoiceId == inv.Id && c.Outcome != CourierOutcome.Cancelled && c.Outcome != CourierOutcome.Returned));
        // The inner join skips consignments whose matched invoice doesn't exist, just as the
        // table's join does.
        var matrixLive = from c in db.CourierConsignments.AsNoTracking()
                         join inv in db.SalesInvoices.AsNoTracking()
                             on c.MatchedInvoiceId equals (Guid?)inv.Id
                         where c.MatchedInvoiceId != null
                         select new { c, inv };
        // Both date bounds are inclusive and test the invoice date, even for consignment rows.
        if (query.From is { } sFrom) { matrixUndisp = matrixUndisp.Where(i => i.Date >= sFrom); matrixLive = matrixLive.Where(x => x.inv.Date >= sFrom); }
        if (query.To   is { } sTo)   { matrixUndisp = matrixUndisp.Where(i => i.Date <= sTo);   matrixLive = matrixLive.Where(x => x.inv.Date <= sTo); }
        // Undispatched invoices have no courier, so any Courier filter empties that side of the
        // summary.
        if (provider is not null) { matrixUndisp = matrixUndisp.Where(_ => false); matrixLive = matrixLive.Where(x => x.c.Courier == provider.Value); }

        // Each row gets a tab code: 1 to send, 2 on the way, 3 delivered, 4 returned, cancelled or
        // refunded. COD is summed only for consignments still on the way. Grouping on a constant
        // folds everything into one row. An invoice whose only consignment was returned is counted
        // in both 1 and 4, because returned consignments don't block the to-send test.
        var matrixRows = await matrixUndisp
            .Select(_ => new { Tab = 1, Cod = 0m })
            .Concat(matrixLive
                .Select(x => new { Tab = x.c.Outcome == CourierOutcome.Delivered ? 3 : (x.c.Outcome == CourierOutcome.Returned || x.c.Outcome == CourierOutcome.Cancelled || x.c.Outcome == CourierOutcome.Refunded ? 4 : 2), Cod = (x.c.Outcome != CourierOutcome.Delivered && x.c.Outcome != CourierOutcome.Returned && x.c.Outcome != CourierOutcome.Cancelled && x.c.Outcome != CourierOutcome.Refunded) ? x.c.CodAmount : 0m }))
            .GroupBy(_ => 1)
            .Select(g => new DeliverySummaryDto(
                g.Count(x => x.Tab == 1),
                g.Count(x => x.Tab == 2),
                g.Count(x => x.Tab == 3),
                g.Count(x => x.Tab == 4),
                g.Sum(x => x.Cod)))
            .SingleOrDefaultAsync(ct);

        // With no rows there is no group, so the query yields null and all counts become zero.
        var matrix = matrixRows ?? new DeliverySummaryDto(0, 0, 0, 0, 0m);

        // Pipeline A — undispatched invoices, via the (data-independent) delivery stage.
        var undisp = db.SalesInvoices.AsNoTracking()
            .Where(inv => inv.DeliveryStage != null && inv.DeliveryStage < DeliveryStage.Shipped && inv.Status != DocumentStatus.Cancelled
                          && !db.CourierConsignments.Any(c => c.MatchedInvoiceId == inv.Id && c.Outcome != CourierOutcome.Cancelled && c.Outcome != CourierOutcome.Returned));

        // Pipeline B — live consignments, narrowed to the tab and joined to the invoice they match.
        var cons = db.CourierConsignments.AsNoTracking().Where(c => c.MatchedInvoiceId != null);
        // "all" and "to-send" leave consignments unfiltered. "to-send" never reads them.
        switch (tab)
        {
            case "on-the-way":
                cons = cons.Where(c => c.Outcome != CourierOutcome.Delivered &&
                    c.Outcome != CourierOutcome.Returned && c.Outcome != CourierOutcome.Cancelled &&
                    c.Outcome != CourierOutcome.Refunded);
                break;
            case "delivered":
                cons = cons.Where(c => c.Outcome == CourierOutcome.Delivered);
                break;
            case "returned":
                cons = cons.Where(c => c.Outcome == CourierOutcome.Returned ||
                    c.Outcome == CourierOutcome.Cancelled || c.Outcome == CourierOutcome.Refunded);
                break;
        }
        if (provider is not null)
        {
            cons = cons.Where(c => c.Courier == provider.Value);
            // Same rule as the summary: a Courier filter means no undispatched rows.
            undisp = undisp.Where(_ => false);
        }
        var consInvoices = from c in cons
                           join inv in db.SalesInvoices.AsNoTracking()
                               on c.MatchedInvoiceId equals (Guid?)inv.Id
                           select new { c, inv };
        if (query.From is { } tableFrom) { undisp = undisp.Where(i => i.Date >= tableFrom); consInvoices = consInvoices.Where(x => x.inv.Date >= tableFrom); }
        if (query.To   is { } tableTo)   { undisp = undisp.Where(i => i.Date <= tableTo);   consInvoices = consInvoices.Where(x => x.inv.Date <= tableTo); }

        // A left join keeps invoices without a party. Their name, phone and address stay null.
        var undispRows = from inv in undisp
                         join p in db.Parties.AsNoTracking() on inv.PartyId equals p.Id into pj
                         from p in pj.DefaultIfEmpty()
                         select new FlatDeliveryRow
                         {
                             // The Address rule gives "12 Main, Town" when both parts are present
                             // and just the one present part otherwise. Both projections must list
                             // the same members with matching types, or the Concat for "all" can't
                             // be translated. That is why the consignment-only columns are typed
                             // nulls here. CodAmount is Due floored at zero: a total of 1000 with
                             // 1200 paid gives Due -200 and COD 0.
                             InvoiceId = inv.Id,
                             InvoiceNumber = inv.Number,
                             InvoiceDate = inv.Date,
                             PartyName = p != null ? p.Name : null,
                             PartyPhone = p != null ? p.Phone : null,
                             Address = p != null
                                 ? (p.AddressLine != null && p.City != null ? p.AddressLine + ", " + p.City : (p.AddressLine ?? p.City))
                                 : null,
                             Total = inv.GrandTotal,
                             Due = inv.GrandTotal - inv.PaidAmount - inv.RewardRedeemed - inv.ReturnSettled,
                             Stage = (DeliveryStage?)inv.DeliveryStage,
                             ShipmentId = (Guid?)null,
                             Provider = (CourierProvider?)null,
                             ConsignmentNo = (string?)null,
                             RawStatus = (string?)null,
                             Outcome = (CourierOutcome?)null,
                             CodAmount = inv.GrandTotal - inv.PaidAmount - inv.RewardRedeemed - inv.ReturnSettled > 0m
                                 ? inv.GrandTotal - inv.PaidAmount - inv.RewardRedeemed - inv.ReturnSettled
                                 : 0m,
                             DeliveryCharge = 0m,
                             LastSyncedAtUtc = (DateTimeOffset?)null,
                             TrackingCode = (string?)null,
                             PhoneNormalized = p != null ? p.Phone : null,
                             SortTime = inv.CreatedAtUtc,
                         };

        var consRows = from m in consInvoices
                       join p in db.Parties.AsNoTracking() on m.inv.PartyId equals p.Id into pj
                       from p in pj.DefaultIfEmpty()
                       select new FlatDeliveryRow
                       {
                           // Name and phone come from the party first, then the consignment.
                           // Address does the opposite: it uses the consignment's own address
                           // unless that is null or empty. SortTime prefers OrderedAt and falls
                           // back to CreatedAtUtc.
                           InvoiceId = m.inv.Id,
                           InvoiceNumber = m.inv.Number,
                           InvoiceDate = m.inv.Date,
                           PartyName = p != null ? p.Name : m.c.RecipientName,
                           PartyPhone = p != null ? p.Phone : (m.c.PhoneRaw ?? m.c.PhoneNormalized),
                           Address = m.c.Address != null && m.c.Address != ""
                               ? m.c.Address
                               : (p != null
                                   ? (p.AddressLine != null && p.City != null ? p.AddressLine + ", " + p.City : (p.AddressLine ?? p.City))
                                   : null),
                           Total = m.inv.GrandTotal,
                           Due = m.inv.GrandTotal - m.inv.PaidAmount - m.inv.RewardRedeemed - m.inv.ReturnSettled,
                           Stage = (DeliveryStage?)m.inv.DeliveryStage,
                           ShipmentId = (Guid?)m.c.Id,
                           Provider = (CourierProvider?)m.c.Courier,
                           ConsignmentNo = m.c.ConsignmentNo,
                           RawStatus = m.c.RawStatus,
                           Outcome = (CourierOutcome?)m.c.Outcome,
                           CodAmount = m.c.CodAmount,
                           DeliveryCharge = m.c.DeliveryCharge,
                           LastSyncedAtUtc = m.c.LastSyncedAtUtc,
                           TrackingCode = m.c.TrackingCode,
                           PhoneNormalized = m.c.PhoneNormalized ?? (p != null ? p.Phone : null),
                           SortTime = m.c.OrderedAt ?? m.c.CreatedAtUtc,
                       };

        // With a Courier filter, "all" returns consignments only, because the undispatched side is
        // already empty.
        IQueryable<FlatDeliveryRow> filtered = tab switch
        {
            "to-send" => undispRows,
            "on-the-way" or "delivered" or "returned" => consRows,
            // "all" with a Courier filter is the courier feed only — undispatched invoices have no courier yet.
            "all" => provider is not null ? consRows : undispRows.Concat(consRows),
            _ => undispRows,
        };
        // Each pattern adds its own Where, so the row must match every term. A term matches when
        // any one of the five fields matches it, compared without case and with backslash as the
        // escape character. Null fields are guarded so they just fail to match.
        if (!string.IsNullOrWhiteSpace(query.Search))
            foreach (var pat in SearchTerms.Patterns(query.Search!))
                filtered = filtered.Where(r =>
                    EF.Functions.ILike(r.InvoiceNumber, pat, "\\") ||
                    (r.PartyName != null && EF.Functions.ILike(r.PartyName, pat, "\\")) ||
                    (r.PartyPhone != null && EF.Functions.ILike(r.PartyPhone, pat, "\\")) ||
                    (r.ConsignmentNo != null && EF.Functions.ILike(r.ConsignmentNo, pat, "\\")) ||
                    (r.TrackingCode != null && EF.Functions.ILike(r.TrackingCode, pat, "\\")));

        // The total is counted after search and before paging. The page then skips (page - 1) ×
        // pageSize rows, so page 3 of size 20 skips 40. A page past the end returns no rows but
        // still reports the full total.
        var total = await filtered.CountAsync(ct);
        // Stable keyset-ish ordering with an InvoiceNumber tiebreaker so OFFSET pagination is deterministic.
        var raw = await filtered.OrderByDescending(x => x.InvoiceDate).ThenByDescending(x => x.SortTime).ThenByDescending(x => x.InvoiceNumber).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);

        // tracking is built in memory, provider is non-null there.
        var rows = raw.Select(r => new DeliveryRowDto(
            r.InvoiceId, r.InvoiceNumber, r.InvoiceDate, r.PartyName, r.PartyPhone, r.Address,
            r.Total, r.Due,
            r.Stage,
            r.ShipmentId,
            r.Provider,
            r.ConsignmentNo,
            r.RawStatus,
            r.Outcome,
            r.CodAmount,
            r.DeliveryCharge,
            r.LastSyncedAtUtc,
            r.Provider is not null && r.ConsignmentNo is not null
                ? TrackingUrlFor(r.Provider.Value, r.TrackingCode, r.ConsignmentNo, r.PhoneNormalized)
                : null)).ToList();

        // The summary comes from its own query, so searching narrows the table and total but
        // leaves the counts as they were.
        return Result.Success(new DeliveryPageDto(new PagedResult<DeliveryRowDto>(rows, total, page, pageSize), matrix));
    }
}
