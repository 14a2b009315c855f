#pragma warning disable CS1591 // F-Commerce provider — XML docs intentionally minimal at this tier.
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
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
    public async Task<PagedResult<ParcelDto>> GetParcelsAsync(ParcelQuery query, PageRequest page, CancellationToken ct)
    {
        IQueryable<CourierConsignment> q = _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetParcelsAsync));

        if (query.Courier is { } courier)
            q = q.Where(x => x.Courier == courier);
        if (query.Outcome is { } o)
            q = q.Where(x => x.Outcome == o);
        if (!string.IsNullOrWhiteSpace(query.District))
            q = q.Where(x => x.District == query.District);
        if (query.From is { } from)
            q = q.Where(x => (x.OrderedAt ?? x.CreatedAtUtc) >= from);
        if (query.To is { } to)
            q = q.Where(x => (x.OrderedAt ?? x.CreatedAtUtc) < to);
        if (!string.IsNullOrWhiteSpace(query.Phone))
        {
            var p = query.Phone.Trim();
            // The trimmed phone must exactly match either the raw or the normalized phone. Partial
            // numbers do not match here.
            q = q.Where(x => x.PhoneRaw == p || x.PhoneNormalized == p);
        }

        // A fixed order has to be applied before Skip/Take. Without it, pages could overlap or
        // skip rows between requests.
        q = q.OrderByDescending(x => x.DeliveredAt ?? x.OrderedAt ?? x.CreatedAtUtc);

        // The total is counted after all filters but before paging, so it reflects every matching
        // parcel, not only this page.
        int total = await q.CountAsync(ct).ConfigureAwait(false);

        List<CourierConsignment> rows = await q
            .Skip((page.Page - 1) * page.PageSize)
            .Take(page.PageSize)
            .ToListAsync(ct).ConfigureAwait(false);

        List<ParcelDto> items = rows
            .Select(c => new ParcelDto(
                c.Id, c.Courier, c.ConsignmentNo, c.TrackingCode, c.InvoiceNo,
                c.RecipientName, c.PhoneRaw, c.PhoneNormalized, c.PhoneValid,
                c.Address, c.District, c.RawStatus, c.Outcome,
                c.CodAmount, c.DeliveryCharge, c.CodCharge,
                c.OrderedAt, c.DeliveredAt, c.Note, c.ImportBatchId))
            .ToList();

        return new PagedResult<ParcelDto>(items, page.Page, page.PageSize, total);
    }

    /// <inheritdoc />
    public async Task<FCourierKpiDto> GetKpisAsync(DateOnly? from, DateOnly? to, string? courierCode, CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset monthAgo = now.AddDays(-30);
        // These outcomes are excluded from today's figures as in-flight transit states.
        var todayExcluded = new[] { CourierOutcome.Intransit, CourierOutcome.AtDelivery, CourierOutcome.Unknown };

        IQueryable<CourierConsignment> q = _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetKpisAsync));
        // A courier code that does not parse as a provider name (case-insensitive) applies no
        // courier filter at all.
        if (!string.IsNullOrWhiteSpace(courierCode) && Enum.TryParse(courierCode, true, out CourierProvider provider))
            q = q.Where(x => x.Courier == provider);
        // These bounds compare OrderedAt alone, so parcels without an order date drop out whenever
        // a bound is given.
        if (from is { } f)
            q = q.Where(x => x.OrderedAt >= ToDhaka(f));
        if (to is { } t)
            q = q.Where(x => x.OrderedAt < ToDhaka(t.AddDays(1)));

        var parcels = await q.Select(x => new { x.OrderedAt, x.Outcome, x.ConsignmentType, x.RawStatus, x.CodAmount })
            .ToListAsync(ct).ConfigureAwait(false);

        int totalParcels = parcels.Count;
        int terminal = parcels.Count(x => CourierOutcomeMapper.IsTerminal(x.RawStatus));
        int delivered = parcels.Count(x => x.Outcome == CourierOutcome.Delivered);
        int returned = parcels.Count(x => x.Outcome == CourierOutcome.Returned);
        int exchanges = parcels.Count(x => x.ConsignmentType == "Exchange");
        int partialSuccess = parcels.Count(x => x.Outcome == CourierOutcome.PartialSuccess);
        int rtoRerouted = parcels.Count(x => x.Outcome == CourierOutcome.RtoRerouted);
        int rtsInitiated = parcels.Count(x =>
            x.RawStatus.StartsWith("RTS", StringComparison.OrdinalIgnoreCase)
            || x.RawStatus.Contains("Return to Shipper", StringComparison.OrdinalIgnoreCase)
            || x.RawStatus.Contains("RETURN CONFIRM", StringComparison.OrdinalIgnoreCase));
        // These outcomes count as successful without a return to origin.
        int rtoFreeSuccess = delivered + exchanges + partialSuccess + rtoRerouted;
        int failureTotal = parcels.Count(x => CourierOutcomeMapper.IsFailure(x.Outcome)) + rtsInitiated;
        // This is clamped at zero so the count never goes negative when delivered plus returned
        // exceeds the terminal count.
        int inTransit = Math.Max(terminal - delivered - returned, 0);

        decimal codCollected = parcels.Where(x => x.Outcome == CourierOutcome.Delivered).Sum(x => x.CodAmount);
        // Outstanding = COD RT deliveries + RTS shipper-bound parcels (still outstanding).
        decimal codOutstanding = parcels.Where(x => CourierOutcomeMapper.IsCodRt(x.ConsignmentType, x.RawStatus) || CourierOutcomeMapper.IsRtsShipperBound(x.RawStatus)).Sum(x => x.CodAmount);
        // This window is the last 30 days measured from the current UTC instant, not from Dhaka
        // midnight.
        decimal codOutstanding30 = parcels.Where(x => (CourierOutcomeMapper.IsCodRt(x.ConsignmentType, x.RawStatus) || CourierOutcomeMapper.IsRtsShipperBound(x.RawStatus)) && x.OrderedAt >= monthAgo).Sum(x => x.CodAmount);
        // Today = every Dhaka-today parcel except transit noise.
        DateOnly todayDhaka = ToDhaka(now);
        // Today is decided by the Dhaka calendar date of OrderedAt. Parcels without an order date
        // never count as today.
        var todayParcels = parcels.Where(x => x.OrderedAt is not null && ToDhaka(x.OrderedAt.Value) == todayDhaka && !todayExcluded.Contains(x.Outcome)).ToList();
        int todayTotal = todayParcels.Count;
        int todayDelivered = todayParcels.Count(x => x.Outcome == CourierOutcome.Delivered);
        int todayReturned = todayParcels.Count(x => x.Outcome == CourierOutcome.Returned);
        int todayFailed = todayParcels.Count(x => CourierOutcomeMapper.IsFailure(x.Outcome));
        int todayActive = todayTotal - todayDelivered - todayReturned - todayFailed;
        int todayTotalNet = todayTotal - (parcels.Count(x => x.OrderedAt is not null && ToDhaka(x.OrderedAt.Value) == todayDhaka && todayExcluded.Contains(x.Outcome)));

        // Every rate is a percentage of terminal parcels, rounded to one decimal. It is 0 when
        // nothing is terminal, which avoids division by zero. 45 delivered out of 60 terminal
        // gives 75.0.
        double successRate = terminal == 0 ? 0 : Math.Round(delivered * 100d / terminal, 1);
        double rtoFreeSuccessRate = terminal == 0 ? 0 : Math.Round(rtoFreeSuccess * 100d / terminal, 1);
        double returnRate = terminal == 0 ? 0 : Math.Round(returned * 100d / terminal, 1);
        double rtsRate = terminal == 0 ? 0 : Math.Round(rtsInitiated * 100d / terminal, 1);
        double failureRate = terminal == 0 ? 0 : Math.Round(failureTotal * 100d / terminal, 1);

        return new FCourierKpiDto(
            totalParcels, terminal, delivered, returned, exchanges, rtoFreeSuccess, inTransit,
            successRate, rtoFreeSuccessRate, returnRate, rtsRate, failureTotal, failureRate, new FCourierKpiRates(successRate, rtoFreeSuccessRate, returnRate),
            codCollected, codOutstanding, codOutstanding30,
            new TodayKpiDto(todayTotal, todayDelivered, todayReturned, todayFailed, todayActive, todayTotalNet));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TrendPointDto>> GetTrendAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The range is inclusive of both dates, converted to Dhaka day boundaries. The end is the
        // start of the day after `to`.
        DateTimeOffset start = ToDhaka(from);
        DateTimeOffset end = ToDhaka(to.AddDays(1));

        var parcels = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetTrendAsync))
            .Where(x => (x.OrderedAt ?? x.CreatedAtUtc) >= start && (x.OrderedAt ?? x.CreatedAtUtc) < end)
            .Select(x => new { At = x.OrderedAt ?? x.CreatedAtUtc, x.Outcome, x.CodAmount })
        .ToListAsync(ct).ConfigureAwait(false);

        var byDay = parcels
            .GroupBy(r => ToDhakaDate(r.At))
            .ToDictionary(g => g.Key, g => new TrendPointDto(
                g.Key,
                g.Count(),
                g.Count(x => x.Outcome == CourierOutcome.Delivered),
                g.Count(x => x.Outcome == CourierOutcome.Returned),
                g.Where(x => x.Outcome == CourierOutcome.Delivered).Sum(x => x.CodAmount)));

        // Only dates inside the requested range that carry parcels become points.
        var points = new List<TrendPointDto>();
        // Walking the requested range day by day keeps the points in date order. Days with no
        // parcels are omitted rather than emitted as zeros.
        for (DateOnly d = from; d <= to; d = d.AddDays(1))
            if (byDay.TryGetValue(d, out TrendPointDto? existing))
                points.Add(existing);

        return points;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FunnelRowDto>> GetFunnelAsync(CancellationToken ct)
    {
        CourierOutcome[] order =
        [
            CourierOutcome.Pending, CourierOutcome.Shelved, CourierOutcome.Booked, CourierOutcome.Intransit,
            CourierOutcome.AtDelivery, CourierOutcome.OnHold, CourierOutcome.Delivered, CourierOutcome.Returned,
            CourierOutcome.PartialSuccess, CourierOutcome.Exchange, CourierOutcome.ReturnToSender,
            CourierOutcome.RtoRerouted, CourierOutcome.CannotFulfill, CourierOutcome.Damaged, CourierOutcome.Lost, CourierOutcome.Unknown
        ];

        var rows = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetFunnelAsync))
            .GroupBy(x => x.Outcome)
            .Select(g => new { g.Key, Count = g.Count() })
        .ToListAsync(ct).ConfigureAwait(false);

        var counts = rows.ToDictionary(x => x.Key, x => x.Count);
        // Every known outcome appears (0 for parcels never seen) so the funnel chart renders the full set.
        return order.Select(o => new FunnelRowDto(o, counts.TryGetValue(o, out int c) ? c : 0)).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DistrictRowDto>> GetByDistrictAsync(CancellationToken ct)
    {
        var rows = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetByDistrictAsync))
            .GroupBy(x => x.District)
            .Select(g => new
            {
                District = g.Key,
                Parcels = g.Count(),
                Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
                Terminal = g.Count(x => CourierOutcomeMapper.IsTerminal(x.RawStatus)),
                Collected = g.Where(x => x.Outcome == CourierOutcome.Delivered).Sum(x => x.CodAmount)
            })
            .OrderByDescending(r => r.Parcels)
        .ToListAsync(ct).ConfigureAwait(false);

        return rows
            .Select(r => new DistrictRowDto(r.District, r.Parcels, r.Delivered, r.Terminal == 0 ? 0 : r.Delivered * 100d / r.Terminal, r.Collected))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CourierRowDto>> GetByCourierAsync(CancellationToken ct)
    {
        var rows = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetByCourierAsync))
            .GroupBy(x => x.Courier)
            .Select(g => new
            {
                Courier = g.Key,
                Parcels = g.Count(),
                Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
                Terminal = g.Count(x => CourierOutcomeMapper.IsTerminal(x.RawStatus)),
                Collected = g.Where(x => x.Outcome == CourierOutcome.Delivered).Sum(x => x.CodAmount),
                Fees = g.Sum(x => x.DeliveryCharge) + g.Sum(x => x.CodCharge)
            })
            .OrderByDescending(r => r.Parcels)
        .ToListAsync(ct).ConfigureAwait(false);

        return rows
            .Select(r => new CourierRowDto(r.Courier, r.Parcels, r.Delivered, r.Terminal == 0 ? 0 : r.Delivered * 100d / r.Terminal, r.Collected, r.Fees))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<PagedResult<BuyerDto>> GetBuyersAsync(ParcelQuery query, CancellationToken ct)
    {
        PageRequest page = new(query.Page, query.PageSize);

        IQueryable<CourierConsignment> q = _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetBuyersAsync));
        if (!string.IsNullOrWhiteSpace(query.Phone))
        {
            var s = query.Phone.Trim();
            // The normalized phone must match exactly, while the raw phone and the recipient name
            // match by substring.
            q = q.Where(x => x.PhoneNormalized == s || (x.PhoneRaw != null && x.PhoneRaw.Contains(s)) || (x.RecipientName != null && x.RecipientName.Contains(s)));
        }

        var rollup = q
            .GroupBy(x => x.PhoneNormalized)
            .Select(g => new
            {
                Phone = g.Key,
                Parcels = g.Count(),
                Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
                Terminal = g.Count(x => CourierOutcomeMapper.IsTerminal(x.RawStatus)),
                LifetimeCod = g.Where(x => x.Outcome == CourierOutcome.Delivered).Sum(x => x.CodAmount),
                First = g.Min(x => x.OrderedAt ?? x.CreatedAtUtc),
                Last = g.Max(x => x.OrderedAt ?? x.CreatedAtUtc),
                Valid = g.Any(x => x.PhoneValid)
            })
            .OrderByDescending(g => g.LifetimeCod);

        // Counting the grouped query counts distinct normalized phones, which makes the total the
        // number of buyers.
        int total = await rollup.CountAsync(ct);
        var slice = await rollup.Skip((page.Page - 1) * page.PageSize).Take(page.PageSize).ToListAsync(ct);
        var phones = slice.Select(l => l.Phone).ToList();

        Dictionary<string, BuyerProfile> profiles = await LoadBuyerProfilesAsync(phones, ct);

        var items = slice.Select(l =>
        {
            // A buyer with no loaded profile still produces a row, with the name, district and
            // address left null.
            profiles.TryGetValue(l.Phone, out BuyerProfile? profile);
            return new BuyerDto(l.Phone, profile?.Name, profile?.District, profile?.Address, l.Valid, l.Parcels, l.Delivered,
                l.Terminal == 0 ? 0 : l.Delivered * 100d / l.Terminal, l.LifetimeCod, l.First, l.Last);
        }).ToList();

        return new PagedResult<BuyerDto>(items, page.Page, page.PageSize, total);
    }

    /// <inheritdoc />
    public async Task<FCourierForecastDto> GetForecastAsync(CancellationToken ct)
    {
        DateOnly todayDhaka = ToDhaka(DateTimeOffset.UtcNow);

        // Delivered parcels, bucketed by Dhaka calendar month.
        var parcels = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetForecastAsync))
            .Where(x => x.Outcome == CourierOutcome.Delivered)
            .Select(x => new { At = x.OrderedAt ?? x.CreatedAtUtc, x.CodAmount })
        .ToListAsync(ct).ConfigureAwait(false);

        var perMonth = parcels
            .GroupBy(r => new
            {
                Y = ToDhakaDate(r.At).Year,
                M = ToDhakaDate(r.At).Month
            })
            .Select(g => new
            {
                g.Key.Y,
                g.Key.M,
                Cod = g.Sum(x => x.CodAmount),
                Delivered = g.Count()
            })
        .OrderBy(x => x.Y)
        .ThenBy(x => x.M)
        .ToList();

        // Labels take the form YYYY-MM, zero-padded, so they sort as text in chronological order.
        var months = perMonth.Select(m => new ForecastMonthDto($"{m.Y:D4}-{m.M:D2}", m.Cod, m.Delivered)).ToList();

        // Trailing COD per delivered parcel (skip the partial current month).
        var finished = perMonth.Where(m => m.Y != todayDhaka.Year || m.M != todayDhaka.Month).ToList();
        // This is the COD per delivered parcel over finished months only. For example, 30000 COD
        // over 60 delivered parcels gives 500. It is 0 when no finished month has deliveries, and
        // that makes every projected delivered count 0.
        decimal r = finished.Sum(m => m.Delivered) == 0 ? 0m : finished.Sum(m => m.Cod) / (decimal)finished.Sum(m => m.Delivered);

        // +6 month projection by least-squares slope/intercept on monthly COD.
        var xs = Enumerable.Range(0, finished.Count).Select(i => (double)i).ToArray();
        var ys = finished.Select(f => (double)f.Cod).ToArray();
        (double slope, double intercept) = LeastSquares(xs, ys);

        for (int i = 1; i <= 6; i++)
        {
            // Month indexes continue past the last finished month, so P+1 sits at x =
            // finished.Count. With four finished months (x = 0..3), P+1 is evaluated at x = 4.
            // Negative predictions are clamped to zero.
            double predicted = Math.Max(0, slope * (xs.Length - 1 + i) + intercept);
            decimal cod = Math.Round((decimal)predicted, 2);
            // Projected deliveries are the projected COD divided by the per-parcel rate, rounded
            // to a whole parcel. A COD of 12500 at a rate of 500 gives 25.
            decimal delivered = r > 0 ? Math.Round(cod / r, 0) : 0;
            // Projections are labelled P+1 to P+6 and flagged, so they can be told apart from real
            // months.
            months.Add(new ForecastMonthDto($"P+{i}", cod, (int)delivered, IsProjection: true));
        }

        return new FCourierForecastDto(months, r, slope, intercept);
    }

    /// <inheritdoc />
    public async Task<FCourierTimingDto> GetTimingAsync(CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset monthAgo = now.AddDays(-30);

        // Order-to-delivery duration in days; median/P90 flag slow shipping.
        var completions = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetTimingAsync))
            .Where(x => x.Outcome == CourierOutcome.Delivered && x.OrderedAt != null && x.DeliveredAt != null)
            .Select(x => new { Days = (decimal)(x.DeliveredAt!.Value - x.OrderedAt!.Value).TotalDays })
        .ToListAsync(ct).ConfigureAwait(false);

        IReadOnlyList<decimal> sorted = completions.OrderBy(x => x.Days).Select(x => x.Days).ToList();
        // The average is 0 when there are no delivered parcels with both timestamps.
        decimal avg = sorted.Count == 0 ? 0 : sorted.Average();
        decimal median = Median(sorted);
        decimal p90 = Percentile(sorted, 0.9);

        // Weekday mix over the last 30 days, by Dhaka weekday.
        var recent = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetTimingAsync))
            .Where(x => (x.OrderedAt ?? x.CreatedAtUtc) >= monthAgo)
            .Select(x => new { When = x.OrderedAt ?? x.CreatedAtUtc, x.Outcome })
        .ToListAsync(ct).ConfigureAwait(false);

        var dowParcels = recent.GroupBy(x => ToDhakaDate(x.When).DayOfWeek).ToDictionary(g => g.Key, g => g.Count());
        var dowDelivered = recent.Where(x => x.Outcome == CourierOutcome.Delivered).GroupBy(x => ToDhakaDate(x.When).DayOfWeek).ToDictionary(g => g.Key, g => g.Count());

        // All seven weekdays are listed even when they have no parcels. Each share is that day's
        // percentage of the 30-day total, rounded to one decimal.
        var mix = Enum.GetValues<DayOfWeek>()
            .Select(d => new { Day = d, Parcels = dowParcels.TryGetValue(d, out int n) ? n : 0 })
        .ToList();
        int total = mix.Sum(x => x.Parcels);
        var weekdays = mix.Select(d => new TimingWeekdayDto(
            d.Day.ToString(), d.Parcels, dowDelivered.TryGetValue(d.Day, out int y) ? y : 0, total == 0 ? 0 : Math.Round(d.Parcels * 100d / total, 1))).ToList();

        return new FCourierTimingDto((double)avg, (double)median, (double)p90, weekdays);
    }

    /// <inheritdoc />
    public async Task<FCourierInsightsDto> GetInsightsAsync(CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset monthAgo = now.AddDays(-30);

        // Best district among those with a meaningful sample (unresolved districts excluded).
        IReadOnlyList<DistrictRowDto> districts = await GetByDistrictAsync(ct).ConfigureAwait(false);
        DistrictRowDto? bestDistrict = districts
            .Where(d => d.District != "Unknown" && d.Parcels >= 10)
            .OrderByDescending(d => d.SuccessRate)
            .FirstOrDefault();

        // Best and worst courier among those with at least 20 parcels.
        IReadOnlyList<CourierRowDto> couriers = await GetByCourierAsync(ct).ConfigureAwait(false);
        // Only couriers with at least 20 parcels are ranked. With fewer, bestCourier and
        // worstCourier are null. Ties keep the by-courier order, which is most parcels first.
        var rated = couriers.Where(c => c.Parcels >= 20).ToList();
        CourierRowDto? bestCourier = rated.OrderByDescending(c => c.SuccessRate).FirstOrDefault();
        CourierRowDto? worstCourier = rated.OrderBy(c => c.SuccessRate).FirstOrDefault();

        // Busiest weekday of the timing window.
        FCourierTimingDto timing = await GetTimingAsync(ct).ConfigureAwait(false);
        // Ties between weekdays keep the enumeration order, starting from Sunday.
        TimingWeekdayDto? busiestDay = timing.Weekdays.OrderByDescending(w => w.Parcels).FirstOrDefault();

        var parcels = await _db.CourierConsignments.AsNoTracking().TagWith(nameof(FCommerceAnalyticsService) + "." + nameof(GetInsightsAsync))
            .Where(x => (x.OrderedAt ?? x.CreatedAtUtc) >= monthAgo)
            .Select(x => new { Phone = x.PhoneRaw, x.PhoneNormalized })
        .ToListAsync(ct).ConfigureAwait(false);

        // Unified per-phone keys from both the raw and the normalized phone.
        var keys = parcels
            .SelectMany(p => new[] { p.Phone, p.PhoneNormalized })
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim())
            .Distinct()
            .ToList();

        // Repeat buyers — one GroupBy query for "2+ lifetime parcels".
        var repeatPhones = await _db.CourierConsignments.AsNoTracking()
            .Where(x => keys.Contains(x.PhoneNormalized) || (x.PhoneRaw != null && keys.Contains(x.PhoneRaw)))
            .GroupBy(x => x.PhoneNormalized)
            .Where(g => g.Count() >= 2)
            .Select(g => g.Key)
            .ToListAsync(ct).ConfigureAwait(false);

        var repeatSet = new HashSet<string>(repeatPhones, StringComparer.Ordinal);
        // This counts keys, both raw and normalized, from the last 30 days whose value equals a
        // normalized phone that has two or more lifetime parcels.
        int repeatBuyers = keys.Count(p => repeatSet.Contains(p));

        return new FCourierInsightsDto(bestDistrict, bestCourier, worstCourier, busiestDay, repeatBuyers);
    }

    /// <inheritdoc />
    public async Task<FCourierBookSpanDto> GetBookSpanAsync(CancellationToken ct)
    {
        var span = await _db.CourierConsignments.AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                First = g.Min(x => x.OrderedAt ?? x.CreatedAtUtc),
                Last = g.Max(x => x.OrderedAt ?? x.CreatedAtUtc),
                Count = g.Count()
            })
            .SingleOrDefaultAsync(ct);

        // An empty table yields null dates and a zero count instead of failing.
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

    private static (double Slope, double Intercept) LeastSquares(double[] xs, double[] ys)
    {
        // With no points the line is flat at zero. With a single point, ssxx is 0, so the slope is
        // 0 and the intercept is that point's value.
        if (xs.Length == 0) return (0, 0);
        double meanX = xs.Average();
        double meanY = ys.Average();
        double ssxx = xs.Sum(x => (x - meanX) * (x - meanX));
        double ssxy = xs.Select((x, i) => (x - meanX) * (ys[i] - meanY)).Sum();
        double slope = ssxx == 0 ? 0 : ssxy / ssxx;
        return (slope, meanY - slope * meanX);
    }

    private static decimal Median(IReadOnlyList<decimal> sorted)
    {
        if (sorted.Count == 0) return 0;
        int mid = sorted.Count / 2;
        // An even count averages the two middle values, so [2, 4, 6, 8] gives 5. An odd count
        // returns the middle value itself.
        return sorted.Count % 2 == 0 ? (sorted[mid - 1] + sorted[mid]) / 2 : sorted[mid];
    }

    private static decimal Percentile(IReadOnlyList<decimal> sorted, double p)
    {
        if (sorted.Count == 0) return 0;
        // This uses linear interpolation between the two closest ranks. With 5 values and p = 0.9,
        // idx is 3.6, so the result is sorted[3] + 0.6 × (sorted[4] − sorted[3]). When idx is
        // whole, lo equals hi and the exact element is returned. The list must already be sorted
        // ascending.
        double idx = p * (sorted.Count - 1);
        int lo = (int)Math.Floor(idx);
        int hi = (int)Math.Ceiling(idx);
        decimal frac = (decimal)(idx - Math.Floor(idx));
        return sorted[lo] + (sorted[hi] - sorted[lo]) * frac;
    }

    private static string? Nullify(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Immutable buyer-profile shape for the latest-parcel-per-phone map.</summary>
    private sealed record BuyerProfile(string? Name, string? Phone, string? District, string? Address);
}

#pragma warning restore CS1591
