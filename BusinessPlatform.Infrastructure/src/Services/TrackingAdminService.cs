/*
 * Administers conversion tracking for an operator: it reads and saves tracking settings, reports
 * how conversion events were delivered to each destination, triggers resends through the tracker,
 * and breaks recent subscription signups down by acquisition channel. Settings reads reload the
 * settings store first. They then combine admin-stored values with environment values and
 * per-destination delivery statistics. Saving validates the input, merges it with the stored
 * secrets, persists it and returns a freshly built view. The reports query the database without
 * change tracking and do most of the grouping and matching in memory.
 */
using System.Diagnostics.CodeAnalysis;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class TrackingAdminService : ITrackingAdminService
{
    private readonly AppDbContext _db;
    private readonly TrackingSettingsStore _settings;
    /// <summary>
    /// Each destination's Name is matched against the Destination string stored on delivery rows,
    /// and the order of this sequence sets the order of destinations in the views.
    /// </summary>
    private readonly IEnumerable<IConversionDestination> _destinations;
    private readonly IConversionTracker _tracker;

    public TrackingAdminService(
        AppDbContext db,
        TrackingSettingsStore settings,
        IEnumerable<IConversionDestination> destinations,
        IConversionTracker tracker)
    {
        _db = db;
        _settings = settings;
        _destinations = destinations;
        _tracker = tracker;
    }

    // ---- Settings --------------------------------------------------------

    public async Task<TrackingSettingsView> GetSettingsAsync(CancellationToken ct)
    {
        // Reload before reading so Stored, Environment and Effective describe what is persisted at
        // the time of the call.
        await _settings.ReloadAsync(ct);
        var s = _settings.Stored;
        // Stats cover a fixed 30-day window measured from the delivery row's creation time, not
        // its delivery time.
        var since = DateTimeOffset.UtcNow.AddDays(-30);

        // Per-destination delivery stats over the last 30 days.
        var stats = await _db.ConversionDeliveries.AsNoTracking()
            .Where(d => d.CreatedAtUtc >= since)
            .GroupBy(d => d.Destination)
            .Select(g => new
            {
                Destination = g.Key,
                Sent = g.Count(d => d.Status == ConversionDeliveryStatus.Sent),
                Failed = g.Count(d => d.Status == ConversionDeliveryStatus.Failed),
                Last = g.Max(d => d.DeliveredAtUtc)
            })
            .ToListAsync(ct);

        // Most recent failure message per destination.
        var lastErrors = await _db.ConversionDeliveries.AsNoTracking()
            .Where(d => d.Status == ConversionDeliveryStatus.Failed && d.CreatedAtUtc >= since)
            .GroupBy(d => d.Destination)
            .Select(g => g
                .OrderByDescending(d => d.CreatedAtUtc)
                .Select(d => new { d.Destination, d.Error })
                .First())
            .ToListAsync(ct);

        // Environment values act as the fallback for any id the admin form left blank.
        var env = _settings.Environment;

        // Reports where a destination's id comes from: "admin" when the stored value is non-blank,
        // otherwise "environment" when the environment value is non-blank, otherwise "none". For
        // example, a stored MetaPixelId of null with an environment value of "123" gives
        // "environment". Any name other than the three listed looks only at ForwarderEnabled.
        string SourceOf(string name) =>
            name switch
            {
                "Meta" => !string.IsNullOrWhiteSpace(s.MetaPixelId)
                    ? "admin" : !string.IsNullOrWhiteSpace(env.MetaPixelId)
                        ? "environment" : "none",
                "GA4" => !string.IsNullOrWhiteSpace(s.Ga4MeasurementId)
                    ? "admin" : !string.IsNullOrWhiteSpace(env.Ga4MeasurementId)
                        ? "environment" : "none",
                "TikTok" => !string.IsNullOrWhiteSpace(s.TikTokPixelCode)
                    ? "admin" : !string.IsNullOrWhiteSpace(env.TikTokPixelCode)
                        ? "environment" : "none",
                _ => s.ForwarderEnabled ? "admin" : "none"
            };

        // Builds one status row per registered destination, even one with no deliveries in the
        // window: its counts fall back to 0 and its last-delivery time and error to null.
        var destinations = _destinations.Select(d =>
        {
            var row = stats.FirstOrDefault(x => x.Destination == d.Name);
            var err = lastErrors.FirstOrDefault(e => e.Destination == d.Name);
            return new TrackingDestinationStatus(d.Name, d.IsConfigured, SourceOf(d.Name), row?.Sent ?? 0, row?.Failed ?? 0,
                row?.Last, err?.Error);
        }).ToList();

        // Secrets are checked on the effective settings and exposed only as present-or-absent
        // booleans, so the view never carries a token value.
        var effective = _settings.Effective;

        // Saving turns blank ids into null, so the ?? here falls back to the environment id
        // whenever no admin value is stored.
        return new TrackingSettingsView(
            effective.GtmId,
            s.MetaPixelId ?? env.MetaPixelId, !string.IsNullOrWhiteSpace(effective.MetaAccessToken), s.MetaTestEventCode,
            s.Ga4MeasurementId ?? env.Ga4MeasurementId, !string.IsNullOrWhiteSpace(effective.Ga4ApiSecret),
            s.ForwarderEnabled, s.ForwarderUrl, !string.IsNullOrWhiteSpace(s.ForwarderSecret),
            destinations,
            s.TikTokPixelCode ?? env.TikTokPixelCode, !string.IsNullOrWhiteSpace(effective.TikTokAccessToken),
            s.TikTokTestEventCode,
            s.MetaAdAccountId, !string.IsNullOrWhiteSpace(s.MetaAdsToken));
    }

    public async Task<Result<TrackingSettingsView>> SaveSettingsAsync(SaveTrackingSettingsInput input,
        CancellationToken ct)
    {
        // Blank trims the value and maps empty or whitespace input to null, so a cleared field
        // skips validation and is stored as null.
        var gtm = Blank(input.GtmId);
        // Requires the literal prefix GTM- followed by 4 to 12 uppercase letters or digits. The
        // match is case-sensitive, so "gtm-ABCD" is rejected.
        if (gtm != null && !System.Text.RegularExpressions.Regex.IsMatch(gtm, "^GTM-[A-Z0-9]{4,12}$"))
            return Error.Validation("The container id looks like GTM-XXXXXXX.");

        var ga = Blank(input.Ga4MeasurementId);
        if (ga != null && !ga.StartsWith("G-", StringComparison.Ordinal))
            return Error.Validation("The GA4 measurement id looks like G-XXXXXXX.");

        var pixel = Blank(input.MetaPixelId);
        if (pixel != null && !pixel.All(char.IsDigit))
            return Error.Validation("The Meta pixel id is a number.");

        var tt = Blank(input.TikTokPixelCode);
        if (tt != null && !System.Text.RegularExpressions.Regex.IsMatch(tt, "^[A-Z0-9]{10,32}$"))
            return Error.Validation("The TikTok pixel code is letters and digits, like C8ABCDEF1234567890.");

        // Removes every "act_" occurrence before checking for digits, so "act_12345" passes as
        // "12345". The same stripping is repeated when the value is stored.
        var adAccount = Blank(input.MetaAdAccountId)?.Replace("act_", "");
        if (adAccount != null && !adAccount.All(char.IsDigit))
            return Error.Validation("The Meta ad account id is a number (act_ prefix optional).");

        // The URL is checked only when the forwarder is enabled, and it must be absolute with the
        // https scheme. A disabled forwarder may keep any URL.
        if (input.ForwarderEnabled && (!Uri.TryCreate(input.ForwarderUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps))
            return Error.Validation("The forwarder needs an https:// address.");

        // Reload so an omitted secret is merged with the currently persisted value rather than a
        // cached one.
        await _settings.ReloadAsync(ct);
        var current = _settings.Stored;
        // Secret(null, stored) keeps the stored secret, while Secret("  ", stored) gives null and
        // clears it. Ids and test codes are always replaced by the trimmed input.
        var toStore = new TrackingSettings(
            Blank(input.GtmId),
            Blank(input.MetaPixelId), Secret(input.MetaAccessToken, current.MetaAccessToken),
            Blank(input.MetaTestEventCode),
            Blank(input.Ga4MeasurementId), Secret(input.Ga4ApiSecret, current.Ga4ApiSecret),
            input.ForwarderEnabled, Blank(input.ForwarderUrl), Secret(input.ForwarderSecret, current.ForwarderSecret),
            Blank(input.TikTokPixelCode),
            Secret(input.TikTokAccessToken, current.TikTokAccessToken),
            Blank(input.TikTokTestEventCode),
            Blank(input.MetaAdAccountId)?.Replace("act_", ""),
            Secret(input.MetaAdsToken, current.MetaAdsToken));

        // Checked after the merge, so a secret kept from an earlier save satisfies it even when
        // the form sent none.
        if (toStore.ForwarderEnabled && string.IsNullOrWhiteSpace(toStore.ForwarderSecret))
            return Error.Validation("Set a shared secret for the forwarder, so the receiver can verify every event came from us.");

        await _settings.SaveAsync(toStore, ct);
        // The returned view is rebuilt by GetSettingsAsync, which reloads the store and recomputes
        // the stats, reflecting what was just saved.
        return Result.Success(await GetSettingsAsync(ct));
    }

    // ---- Diagnostics -----------------------------------------------------

    public async Task<TrackingReportDto> ReportAsync(int days, CancellationToken ct)
    {
        // Keeps the window between 1 and 365 days. For example, 0 becomes 1 and 1000 becomes 365.
        days = Math.Clamp(days, 1, 365);
        var since = DateTimeOffset.UtcNow.AddDays(-days);

        // Per event name, this counts the events in the window, the browser-mirrored ones, and the
        // total value, treating a null Value as 0.
        var events = await _db.ConversionEvents.AsNoTracking()
            .Where(e => e.OccurredAtUtc >= since)
            .GroupBy(e => e.EventName)
            .Select(g => new
            {
                Name = g.Key,
                Count = g.Count(),
                Mirrored = g.Count(e => e.MirroredInBrowser),
                Value = g.Sum(e => e.Value ?? 0m)
            })
            .ToListAsync(ct);

        // Per destination: delivered + failing from ConversionDelivery, eligible from the event log itself —
        // an attempt is only ever made for a destination that opted in, so an event with no attempt where one
        // was eligible is exactly the silent-no-row case this page exists to catch.
        var deliveries = await _db.ConversionDeliveries.AsNoTracking()
            .Where(d => d.EventLog.OccurredAtUtc >= since)
            .GroupBy(d => new { d.EventLog.EventName, d.Destination, d.Status })
            .Select(g => new { g.Key.EventName, g.Key.Destination, g.Key.Status, Count = g.Count() })
            .ToListAsync(ct);

        // For every event in the window, lists the destinations that have a delivery row for it in
        // any status. Pending and failed rows therefore count as delivered when finding missing
        // events.
        var perEvent = await _db.ConversionEvents.AsNoTracking()
            .Where(e => e.OccurredAtUtc >= since)
            .Select(e => new
            {
                e.EventName, e.MirroredInBrowser, e.OccurredAtUtc,
                Delivered = _db.ConversionDeliveries.Where(d => d.EventLogId == e.Id).Select(d => d.Destination).ToList()
            })
            .ToListAsync(ct);
        // Captured once, so every age comparison below uses the same instant.
        var now = DateTimeOffset.UtcNow;

        var destinationNames = _destinations.Select(d => d.Name).ToList();
        // Report rows are ordered by event count, highest first. Each row maps every destination
        // name to its counts, so two destinations with the same name would make ToDictionary
        // throw.
        var reconciliation = events.OrderByDescending(e => e.Count).Select(e => new EventReconciliationRow(
            e.Name, e.Count, e.Mirrored, e.Value,
            _destinations.ToDictionary(d => d.Name, d =>
            {
                var n = d.Name;
                var rows = deliveries.Where(x => x.EventName == e.Name && x.Destination == n).ToList();
                var ofEvent = perEvent.Where(x => x.EventName == e.Name).ToList();
                // Eligible means the destination's Handles accepts the event given whether the
                // browser mirrored it.
                var eligible = ofEvent.Where(x => d.Handles(x.EventName, x.MirroredInBrowser)).ToList();
                // This mirror only delivers when the browser one didn't fire — an event with neither is the
                // exact case it exists for, so it can't be held against it.
                var covered = ofEvent.Count(x => x.MirroredInBrowser && !d.Handles(x.EventName, true) && d.Handles(x.EventName, false));
                // Missing means an eligible event with no delivery row of any status for this
                // destination.
                var missing = eligible.Where(x => !x.Delivered.Contains(n)).ToList();
                // The counts are, in order: sent, failed, pending, eligible, covered, missing, and
                // the missing events whose age is still under the destination's MaxAge for that
                // event's mirror flag.
                return new DestinationCounts(
                    rows.Where(x => x.Status == ConversionDeliveryStatus.Sent).Sum(x => x.Count),
                    rows.Where(x => x.Status == ConversionDeliveryStatus.Failed).Sum(x => x.Count),
                    rows.Where(x => x.Status == ConversionDeliveryStatus.Pending).Sum(x => x.Count),
                    eligible.Count,
                    covered,
                    missing.Count,
                    missing.Count(x => now - x.OccurredAtUtc < d.MaxAge(x.MirroredInBrowser)));
            }))).ToList();

        // Lists only the 50 newest failures in the window, whatever the destination.
        var recent = await _db.ConversionDeliveries.AsNoTracking()
            .Where(d => d.Status == ConversionDeliveryStatus.Failed && d.CreatedAtUtc >= since)
            .OrderByDescending(d => d.CreatedAtUtc)
            .Take(50)
            .Select(d => new TrackingFailureDto(d.EventLogId, d.EventLog.EventName, d.EventLog.EventId,
                d.Destination, d.Error, d.Attempts, d.CreatedAtUtc))
            .ToListAsync(ct);

        return new TrackingReportDto(days, destinationNames, reconciliation, recent);
    }

    /// <summary>
    /// Passes straight through to the tracker; any count or filtering is the tracker's own.
    /// </summary>
    public Task<int> SendMissedAsync(CancellationToken ct) => _tracker.SendMissedAsync(ct);

    public async Task<Result<int>> RetryAsync(Guid eventLogId, CancellationToken ct)
    {
        // Checks first that the event exists, so an unknown id gives NotFound instead of reaching
        // the tracker.
        if (!await _db.ConversionEvents.AnyAsync(e => e.Id == eventLogId, ct))
            return Error.NotFound("Event not found.");
        return Result.Success(await _tracker.RetryAsync(eventLogId, ct));
    }

    // ---- Acquisition -----------------------------------------------------

    public async Task<AcquisitionReportDto> AcquisitionAsync(int days, bool firstTouch, CancellationToken ct)
    {
        // Keeps the window between 1 and 730 days, twice the diagnostics limit.
        days = Math.Clamp(days, 1, 730);
        var since = DateTimeOffset.UtcNow.AddDays(-days);
        // Demo owner ids are excluded from the cohort query below.
        var demoOwners = DemoAccounts.OwnerIds(_db);

        // Every subscription signup in the window, with whatever attribution it carried. A left join: a signup
        // with no cookie still happened, and dropping it would read as "everything came from a channel".
        // Seed/demo accounts can hold a real Stripe card for convenience, so exclude them — they'd inflate revenue.
        // Affiliates without a shop of their own are left out too.
        var cohort = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.CreatedAtUtc >= since && !demoOwners.Contains(s.OwnerUserId)
                && !_db.Affiliates.Any(f => f.UserId == s.OwnerUserId && !_db.Businesses.Any(b => b.OwnerUserId == s.OwnerUserId)))
            .GroupJoin(_db.MarketingAttributions.AsNoTracking(),
                s => s.OwnerUserId, a => a.UserId,
                (s, atts) => new { s, atts })
            .SelectMany(j => j.atts.DefaultIfEmpty(), (j, a) => new CohortRow(
                    j.s.OwnerUserId,
                    a == null ? null : firstTouch ? a.FirstSource : a.LastSource ?? a.FirstSource,
                    a == null ? null : firstTouch ? a.FirstMedium : a.LastMedium ?? a.FirstMedium,
                    a == null ? null : firstTouch ? a.FirstCampaign : a.LastCampaign ?? a.FirstCampaign,
                    a == null ? null : firstTouch ? a.FirstClickType : a.LastClickType ?? a.FirstClickType,
                    a == null ? null : a.FirstReferrer,
                    _db.AffiliateReferrals.Any(r => r.ReferredUserId == j.s.OwnerUserId),
                    j.s.Status,
                    // Revenue comes from the money, not Subscription.Amount — that's an operator-entered figure,
                    // where Stripe's is what was actually charged, proration and currency included.
                    _db.SubscriptionPayments.Where(p => p.SubscriptionId == j.s.Id && p.Status == PaymentVerificationStatus.Verified)
                        .Sum(p => (decimal?)p.Amount) ?? 0m))
            .ToListAsync(ct);

        // Collapse to one row per user: a multi-shop signup is still one visitor in Google, and counting them
        // once per shop would make a channel look like it converted four times. The row with the most revenue wins.
        cohort = cohort.GroupBy(c => c.UserId)
            .Select(g => g.OrderByDescending(c => c.Revenue).First() with { Revenue = g.Sum(c => c.Revenue) }).ToList();

        // ...and whether that user went on to take an order, which is the number that says what a signup was
        // worth. "Has a shop" is what the user table shows and is a vanity metric - a shop created and never
        // used is the same row either way. Read with the query filters off so every tenant's shops are seen;
        // deleted shops don't count.
        var cohortIds = cohort.Select(c => c.UserId).ToList();
        // Only live shops owned by cohort users are loaded; their ids feed the invoice lookup that
        // follows.
        var shops = await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => !b.IsDeleted && cohortIds.Contains(b.OwnerUserId))
            .Select(b => new { b.Id, b.OwnerUserId })
            .ToListAsync(ct);
        // Any shop with at least one invoice that is not cancelled counts as having sold. Distinct
        // plus the HashSet keep each shop once.
        var shopIds = shops.Select(b => b.Id).ToList();
        var soldShops = (await _db.SalesInvoices.AsNoTracking().IgnoreQueryFilters()
            .Where(i => shopIds.Contains(i.BusinessId) && i.Status != DocumentStatus.Cancelled)
            .Select(i => i.BusinessId).Distinct().ToListAsync(ct))
            .ToHashSet();
        // Opened covers users with at least one live shop, and sold covers users with a shop in
        // soldShops. Each is a per-user set, so a user with several shops counts once.
        var opened = shops.Select(b => b.OwnerUserId).ToHashSet();
        var sold = shops.Where(b => soldShops.Contains(b.Id)).Select(b => b.OwnerUserId).ToHashSet();

        // Each cohort row is already one user, with the attribution of that user's highest-revenue
        // subscription and revenue summed across all of them. In last-touch mode each field falls
        // back to first touch when its last-touch value is null, and the referrer is always first
        // touch. The campaign is trimmed and lowercased, and dropped for the "affiliate" source so
        // all affiliate signups share one campaign-less row. Current requires revenue above zero
        // and a status between Trialing and Suspended in enum order.
        var rows = cohort.Select(c =>
        {
            var (source, medium) = SignupSource.Normalize(c.Source, c.Medium, c.ClickType, c.Referrer, c.ViaAffiliate);
            return (Row: c, Source: source, Campaign: source == "affiliate" ? null : c.Campaign?.Trim().ToLowerInvariant(),
                Medium: medium, Paying: c.Revenue > 0,
                Current: c.Revenue > 0 && c.Status is >= SubscriptionStatus.Trialing and <= SubscriptionStatus.Suspended, c.Revenue);
        })
        .GroupBy(x => (x.Source, x.Medium, x.Campaign))
        .Select(g => new AcquisitionRow(g.Key.Item1, g.Key.Item2, g.Key.Item3,
            g.Count(),
            g.Count(x => x.Paying),
            g.Count(x => x.Current),
            g.Sum(x => x.Revenue),
            g.Count(x => opened.Contains(x.Row.UserId)),
            g.Count(x => sold.Contains(x.Row.UserId))))
            .OrderByDescending(r => r.Signups).ThenByDescending(r => r.Revenue).ThenBy(r => r.Source, StringComparer.Ordinal)
            .ToList();

        // Attributed counts users with a source or an affiliate referral, so total minus
        // attributed gives the signups with no known channel.
        return new AcquisitionReportDto(days, firstTouch ? "first" : "last", cohort.Count, cohort.Count(c => c.Source is not null || c.ViaAffiliate), rows);
    }

    // ---- Value helpers ---------------------------------------------------

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>A null input means "leave it alone" — the form sends nothing for a secret it left unchanged.</summary>
    private static string? Secret(string? input, string? stored) => input is null ? stored : Blank(input);

    /// <summary>
    /// One signup joined to its attribution, flattened to the plain fields the grouping needs.
    /// </summary>
    private sealed record CohortRow(
        Guid UserId,
        string? Source,
        string? Medium,
        string? Campaign,
        string? ClickType,
        string? Referrer,
        bool ViaAffiliate,
        SubscriptionStatus Status,
        decimal Revenue);
}
