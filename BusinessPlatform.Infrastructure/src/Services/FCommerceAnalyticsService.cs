/*
 * Answers read-only questions about uploaded courier consignments: a filtered, paged parcel list
 * and the overall span of booking dates, plus helpers for buyer profiles per phone and weighted
 * line fitting. Each query reads through the shared context without tracking, and the only state
 * held is that context. A parcel's booking time is OrderedAt, or CreatedAtUtc when that is null.
 * Day filters convert Dhaka calendar days, at a fixed UTC+06, into half-open UTC ranges.
 */
#pragma warning disable CS1591 // F-Commerce provider — XML docs intentionally minimal at this tier.
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Read-only F-Commerce (courier) analytics composed from already-uploaded AWB-report
/// <see cref="CourierConsignment"/> rows. Reads use <c>AsNoTracking</c> so no entity is tracked.
/// </summary>
public sealed partial class FCommerceAnalyticsService(AppDbContext db) : IFCommerceAnalyticsService
{
    private readonly AppDbContext _db = db;

    /// <inheritdoc />
    public async Task<PagedResult<ParcelDto>> ParcelsAsync(ParcelQuery query, CancellationToken ct)
    {
        // The returned page and size come from this normalized request, not from the raw query
        // values.
        PageRequest page = new(query.Page, query.PageSize);
        IQueryable<CourierConsignment> q = _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(ParcelsAsync));

        // The parse ignores case, and a missing or unknown name leaves the filter off; a numeric
        // string also parses, even one outside the defined members.
        if (Enum.TryParse(query.Courier, true, out CourierProvider courier))
            q = q.Where(x => x.Courier == courier);
        if (Enum.TryParse(query.Outcome, true, out CourierOutcome o))
            q = q.Where(x => x.Outcome == o);
        if (!string.IsNullOrWhiteSpace(query.District))
            q = q.Where(x => x.District == query.District);
        if (query.From is { } from)
        {
            // The From day begins at Dhaka midnight, which is 18:00 UTC on the previous calendar
            // day.
            var start = DhakaDayStart(from);
            q = q.Where(x => (x.OrderedAt ?? x.CreatedAtUtc) >= start);
        }
        if (query.To is { } to)
        {
            // To is inclusive: the exclusive bound is the next day's Dhaka midnight, so the whole
            // To day matches.
            var end = DhakaDayStart(to.AddDays(1));
            q = q.Where(x => (x.OrderedAt ?? x.CreatedAtUtc) < end);
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var p = query.Search.Trim();
            // Only an exact match on the raw or normalized phone counts; there is no partial
            // match.
            q = q.Where(x => x.PhoneRaw == p || x.PhoneNormalized == p);
        }

        q = q.OrderByDescending(x => x.DeliveredAt ?? x.OrderedAt ?? x.CreatedAtUtc);

        // The count runs before Skip/Take, so the total covers every filtered row, not just this
        // page.
        int total = await q.CountAsync(ct).ConfigureAwait(false);

        List<CourierConsignment> rows = await q
            .Skip(page.Skip)
            .Take(page.NormalizedSize)
            .ToListAsync(ct).ConfigureAwait(false);

        // Mapping happens in memory after the fetch, and null phones become empty strings in the
        // DTO.
        List<ParcelDto> items = rows
            .Select(c => new ParcelDto(
                c.Id, c.Courier, c.ConsignmentNo, c.TrackingCode, c.InvoiceNo,
                c.RecipientName, c.PhoneRaw ?? "", c.PhoneNormalized ?? "", c.PhoneValid,
                c.Address, c.District, c.RawStatus, c.Outcome,
                c.CodAmount, c.DeliveryCharge, c.CodCharge,
                c.OrderedAt, c.DeliveredAt, c.Note, c.ImportBatchId))
            .ToList();

        return new PagedResult<ParcelDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <inheritdoc />
    public async Task<FCourierBookSpanDto> BookSpanAsync(CancellationToken ct)
    {
        // Grouping on a constant gets the min, max and count in one query; an empty table yields
        // no group, so the result is null.
        var span = await _db.CourierConsignments.AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                First = g.Min(x => x.OrderedAt ?? x.CreatedAtUtc),
                Last = g.Max(x => x.OrderedAt ?? x.CreatedAtUtc),
                Count = g.Count()
            })
            .SingleOrDefaultAsync(ct);

        return span is null || span.Count == 0
            ? new FCourierBookSpanDto(null, null, 0)
            : new FCourierBookSpanDto(ToDhakaDate(span.First), ToDhakaDate(span.Last), span.Count);
    }

    // ---- helpers ----

    /// <summary>Most recent parcel per buyer phone, for the profile (name/district/address).</summary>
    private async Task<Dictionary<string, BuyerProfile>> LoadBuyerProfilesAsync(List<string> phones, CancellationToken ct)
    {
        var latestSource = await _db.CourierConsignments.AsNoTracking()
            .Where(x => phones.Contains(x.PhoneNormalized))
            .Select(x => new { x.PhoneNormalized, x.RecipientName, x.PhoneRaw, x.District, x.Address, Ts = x.OrderedAt ?? x.CreatedAtUtc })
        .ToListAsync(ct);

        // The newest row per phone wins; rows tied on Ts keep whichever comes first in the fetched
        // list.
        var latestByPhone = latestSource
            .GroupBy(x => x.PhoneNormalized)
            .Select(g => g.OrderByDescending(x => x.Ts).First())
            .ToDictionary(x => x.PhoneNormalized);

        return latestByPhone.ToDictionary(
            x => x.Key,
            x => new BuyerProfile(x.Value.RecipientName, Nullify(x.Value.PhoneRaw), x.Value.District, x.Value.Address));
    }

    /// <summary>Dhaka-local calendar date for a UTC instant (consistent with the rest of the Dhaka F-Commerce math).</summary>
    private static DateOnly ToDhakaDate(DateTimeOffset at) => ToDhaka(at);

    /// <summary>Dhaka is UTC+06 all year (no DST).</summary>
    private static readonly TimeSpan DhakaOffset = TimeSpan.FromHours(6);

    /// <summary>
    /// The instant is shifted to UTC+06 before its wall-clock date is taken, so 20:00 UTC falls on
    /// the next Dhaka day.
    /// </summary>
    private static DateOnly ToDhaka(DateTimeOffset at) => DateOnly.FromDateTime(at.ToOffset(DhakaOffset).DateTime);

    /// <summary>Dhaka midnight that opens <paramref name="day"/>, as a UTC instant (what the database compares).</summary>
    private static DateTimeOffset DhakaDayStart(DateOnly day)
        => new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), DhakaOffset).ToUniversalTime();

    /// <summary>Parcels booked (ordered, else imported) on the Dhaka days <paramref name="from"/>..<paramref name="to"/>, inclusive.</summary>
    private IQueryable<CourierConsignment> InRange(DateOnly from, DateOnly to)
    {
        var start = DhakaDayStart(from);
        // The range is half-open, [start of from, start of to+1), so no instant is counted twice
        // across adjacent ranges.
        var end = DhakaDayStart(to.AddDays(1));
        return _db.CourierConsignments.AsNoTracking()
            .Where(c => (c.OrderedAt ?? c.CreatedAtUtc) >= start && (c.OrderedAt ?? c.CreatedAtUtc) < end);
    }

    /// <summary>Weighted least-squares line through (xs, ys); returns slope and intercept (flat at the mean when it can't be fitted).</summary>
    private static (double Slope, double Intercept) WeightedFit(double[] xs, double[] ys, double[] ws)
    {
        var wSum = ws.Sum();
        // With no positive total weight or no points, the result is a flat line at the unweighted
        // mean of ys.
        if (wSum <= 0 || xs.Length == 0)
            return (0, ys.Length != 0 ? ys.Average() : 0);
        // Zip stops at the shorter array, so the three arrays are expected to have equal length.
        var xMean = xs.Zip(ws, (x, w) => x * w).Sum() / wSum;
        var yMean = ys.Zip(ws, (y, w) => y * w).Sum() / wSum;
        double num = 0, den = 0;
        for (var i = 0; i < xs.Length; i++)
        {
            var dx = xs[i] - xMean;
            num += ws[i] * dx * (ys[i] - yMean);
            den += ws[i] * dx * dx;
        }
        // The slope is 0 when all xs are equal. For example, xs {0,1,2}, ys {1,3,5} and unit
        // weights give means 1 and 3, num 4 and den 2, so slope 2 and intercept 1.
        var slope = den == 0 ? 0 : num / den;
        return (slope, yMean - slope * xMean);
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; any other input is returned trimmed.
    /// </summary>
    private static string? Nullify(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Immutable buyer-profile shape for the latest-parcel-per-phone map.</summary>
    private sealed record BuyerProfile(string? Name, string? Phone, string? District, string? Address);
}

#pragma warning restore CS1591
