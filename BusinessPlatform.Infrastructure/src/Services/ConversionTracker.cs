/*
 * Records each marketing conversion once in the database, then sends it to every configured
 * destination that accepts it and stores one delivery row per destination with the outcome.
 * TrackAsync writes the event log first so that its unique event id blocks repeats.
 * CompleteSubjectAsync then fills missing match keys from the stored account profile and marketing
 * identity, and DispatchAsync sends the result. RetryAsync and SendMissedAsync rebuild events from
 * the log and reuse the same completion, sending and summarising steps. RememberAttributionAsync
 * and RememberIdentityAsync keep up the per-user rows that the completion step reads, and each
 * public method opens its own scope and database context.
 */
using System.Text.Json;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Records marketing conversions and hands them to the destinations that are configured.
///
/// Before anything is sent, the database fills in what the conversion was not given about
/// the person it is about: the contact details the account is recorded with, and the
/// tracking ids and connection details recorded for that account.
///
/// If a destination is not configured it is skipped here.
/// </summary>
public sealed class ConversionTracker : IConversionTracker
{
    /// <summary>
    /// Used to open a new scope, and with it a new AppDbContext, in each public method.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Enumerated anew on every dispatch, retry and catch-up pass; a destination is matched to its
    /// delivery rows by Name.
    /// </summary>
    private readonly IEnumerable<IConversionDestination> _destinations;
    private readonly ILogger<ConversionTracker> _log;

    public ConversionTracker(
        IServiceScopeFactory scopes,
        IEnumerable<IConversionDestination> destinations,
        ILogger<ConversionTracker> log)
    {
        _scopes = scopes; _destinations = destinations; _log = log;
    }

    public async Task<bool> TrackAsync(ConversionEvent conversion, CancellationToken ct)
    {
        // Both values are required: the event id is what later turns a repeated call into a failed
        // save instead of a second send.
        if (string.IsNullOrWhiteSpace(conversion.EventId) || string.IsNullOrWhiteSpace(conversion.EventName))
        {
            return false;
        }

        // Test accounts are not counted as conversions.
        if (conversion.Subject.Email is { } email &&
            (email.EndsWith("@demo.example", StringComparison.OrdinalIgnoreCase) ||
             email.EndsWith("@demo-template.example", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        ConversionEventLog log;
        try
        {
            // The log is saved as Pending before any send, so an interruption during sending still
            // leaves a row that the retry and catch-up paths can find.
            log = new ConversionEventLog
            {
                EventName = conversion.EventName,
                EventId = conversion.EventId,
                OccurredAtUtc = conversion.OccurredAtUtc,
                UserId = conversion.Subject.UserId,
                Value = conversion.Value,
                CurrencyCode = conversion.CurrencyCode,
                MirroredInBrowser = conversion.MirroredInBrowser,
                PropertiesJson = conversion.Properties is { Count: > 0 }
                    ? JsonSerializer.Serialize(conversion.Properties)
                    : null,
                Status = ConversionDeliveryStatus.Pending
            };
            db.ConversionEvents.Add(log);
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            // The same event was tracked before; the unique event id turns that into a no-op.
            _log.LogDebug(ex, "Conversion {Event}/{EventId} was already recorded; not sending again",
                conversion.EventName, conversion.EventId);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other save failure also returns false, so nothing is sent for an event that was
            // not recorded; cancellation still propagates.
            _log.LogWarning(ex, "Could not record conversion {Event}", conversion.EventName);
            return false;
        }

        // Returns true once the event is recorded, whatever the destinations answer; completion
        // runs first so every destination gets the same filled-in event.
        await DispatchAsync(db, log, await CompleteSubjectAsync(db, conversion, ct), ct);
        return true;
    }

    /// <summary>
    /// Fill in whatever the caller could not know: the contact details the account has been
    /// recorded with, and the tracking ids and connection details recorded for the account.
    ///
    /// A conversion that already carries something is never overwritten with what was found.
    /// </summary>
    private async Task<ConversionEvent> CompleteSubjectAsync(
        AppDbContext db, ConversionEvent conversion, CancellationToken ct)
    {
        var subject = conversion.Subject;
        // Without a user id there is nothing to look up, so the conversion goes out as given.
        if (subject.UserId is not { } userId)
        {
            return conversion;
        }

        try
        {
            // The profile is queried only when email, phone or full name is missing; otherwise
            // profile stays null and the fallbacks below keep the given values.
            var profile = subject.Email is null || subject.Phone is null || subject.FullName is null
                ? await db.AccountProfiles.AsNoTracking()
                    .Where(p => p.UserId == userId)
                    .Select(p => new { p.Email, p.Phone, p.FullName })
                    .FirstOrDefaultAsync(ct)
                : null;

            // The identity lookup runs only if one of these five keys is missing; IpAddress,
            // SourceUrl and City are not tested, so when all five are present those three are not
            // filled from the database.
            var identity = subject.Fbp is null || subject.Fbc is null || subject.GaClientId is null
                || subject.UserAgent is null || subject.Country is null
                ? await db.MarketingIdentities.AsNoTracking()
                    .Where(i => i.UserId == userId)
                    .Select(i => new
                    {
                        i.Fbp, i.Fbc, i.GaClientId, i.UserAgent, i.IpAddress, i.SourceUrl,
                        i.Country, i.City
                    })
                    .FirstOrDefaultAsync(ct)
                : null;

            // The connection details go with the browser they were recorded with: where the
            // conversion carries no user agent of its own, the recorded address is preferred so
            // that the two agree.
            return conversion with
            {
                Subject = subject with
                {
                    Email = subject.Email ?? profile?.Email,
                    Phone = subject.Phone ?? profile?.Phone,
                    FullName = subject.FullName ?? profile?.FullName,
                    Fbp = subject.Fbp ?? identity?.Fbp,
                    Fbc = subject.Fbc ?? identity?.Fbc,
                    GaClientId = subject.GaClientId ?? identity?.GaClientId,
                    UserAgent = subject.UserAgent ?? identity?.UserAgent,
                    IpAddress = subject.UserAgent is not null
                        ? (subject.IpAddress ?? identity?.IpAddress)
                        : (identity?.IpAddress ?? subject.IpAddress),
                    SourceUrl = subject.SourceUrl ?? identity?.SourceUrl,
                    Country = subject.Country ?? identity?.Country,
                    City = subject.City ?? identity?.City
                }
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed lookup must not stop the event from being sent.
            _log.LogDebug(ex, "Could not complete the match keys for {Event}", conversion.EventName);
            // Cancellation still propagates; any other failure sends the conversion with only what
            // the caller supplied.
            return conversion;
        }
    }

    private async Task DispatchAsync(
        AppDbContext db, ConversionEventLog log, ConversionEvent conversion, CancellationToken ct)
    {
        // Accepts is checked on the completed event, so a destination can decide using keys that
        // were filled in from the database.
        var destinations = _destinations.Where(d => d.IsConfigured && d.Accepts(conversion)).ToList();
        if (destinations.Count == 0)
        {
            // With no destination the log is closed as NotApplicable and no delivery rows are
            // created.
            log.Status = ConversionDeliveryStatus.NotApplicable;
            await SaveQuietlyAsync(db, ct);
            return;
        }

        foreach (var destination in destinations)
        {
            // log.Id is read here, after the first save in TrackAsync.
            var delivery = new ConversionDelivery
            {
                EventLogId = log.Id,
                Destination = destination.Name
            };
            db.ConversionDeliveries.Add(delivery);
            // Destinations are sent to one after another, in enumeration order.
            await SendToAsync(destination, delivery, log, conversion, ct);
        }

        // The summary reads the context's tracked deliveries for this log; the save afterwards
        // writes the log and all new delivery rows together.
        Summarise(log, db.ConversionDeliveries.Local.Where(d => d.EventLogId == log.Id));
        await SaveQuietlyAsync(db, ct);
    }

    private static async Task SendToAsync(
        IConversionDestination destination, ConversionDelivery delivery,
        ConversionEventLog log, ConversionEvent conversion, CancellationToken ct)
    {
        // Both counters rise before the send, so a failed attempt is still counted on the delivery
        // and on the log.
        delivery.Attempts++;
        log.Attempts++;
        var (success, error) = await destination.SendAsync(conversion, ct);
        delivery.Status = success ? ConversionDeliveryStatus.Succeeded : ConversionDeliveryStatus.Failed;
        // A failure keeps any earlier delivery time.
        delivery.DeliveredAtUtc = success ? DateTimeOffset.UtcNow : delivery.DeliveredAtUtc;
        // Errors are cut to 500 characters and cleared on success.
        delivery.Error = success || error is null
            ? null
            : error[..Math.Min(500, error.Length)];
    }

    /// <summary>
    /// Sets the log's overall state from its deliveries, where a single success is enough for
    /// Succeeded: if A succeeded and B failed with "timeout", the result is Status Succeeded and
    /// Error "B: timeout".
    /// </summary>
    private static void Summarise(ConversionEventLog log, IEnumerable<ConversionDelivery> deliveries)
    {
        var items = deliveries.ToList();
        var any = items.Any(d => d.Status == ConversionDeliveryStatus.Succeeded);
        var errors = string.Join(" | ", items
            .Where(d => d.Status == ConversionDeliveryStatus.Failed)
            .Select(d => $"{d.Destination}: {d.Error}"));

        log.Status = any ? ConversionDeliveryStatus.Succeeded : ConversionDeliveryStatus.Failed;
        // The first delivery time is kept across later summaries; with no success it is cleared.
        log.DeliveredAtUtc = any ? log.DeliveredAtUtc ?? DateTimeOffset.UtcNow : null;
        // Joined errors are cut to 1000 characters, and no errors give null.
        log.Error = errors.Length == 0 ? null : errors[..Math.Min(1000, errors.Length)];
    }

    /// <inheritdoc />
    public async Task<int> RetryAsync(Guid eventLogId, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // An unknown id returns 0 with nothing sent.
        var log = await db.ConversionEvents.FirstOrDefaultAsync(e => e.Id == eventLogId, ct);
        if (log is null)
        {
            return 0;
        }

        var deliveries = await db.ConversionDeliveries
            .Where(d => d.EventLogId == eventLogId).ToListAsync(ct);

        // Rebuild carries only the user id, so contact details and tracking ids come only from the
        // stored profile and identity.
        var conversion = await CompleteSubjectAsync(db, Rebuild(log), ct);
        var accepted = 0;

        // The return value counts the destinations that accepted the event during this call.
        foreach (var destination in _destinations.Where(d => d.IsConfigured && d.Accepts(conversion)))
        {
            var delivery = deliveries.FirstOrDefault(d => d.Destination == destination.Name);

            // Nothing to redo for a destination that already accepted this event
            if (delivery is { Status: ConversionDeliveryStatus.Succeeded })
            {
                continue;
            }

            // A destination with no row gets one, which is also added to the list so Summarise
            // sees it; a Failed row is reused and its counters keep growing.
            if (delivery is null)
            {
                delivery = new ConversionDelivery { EventLogId = log.Id, Destination = destination.Name };
                db.ConversionDeliveries.Add(delivery);
                deliveries.Add(delivery);
            }

            await SendToAsync(destination, delivery, log, conversion, ct);
            if (delivery.Status == ConversionDeliveryStatus.Succeeded)
            {
                accepted++;
            }
        }

        Summarise(log, deliveries);
        await SaveQuietlyAsync(db, ct);
        return accepted;
    }

    /// <summary>
    /// The conversion as it was first recorded, built up so the same event can be sent again
    /// rather than recorded a second time.
    /// </summary>
    private static ConversionEvent Rebuild(ConversionEventLog log) => new(
        log.EventName,
        log.EventId,
        log.OccurredAtUtc,
        new ConversionSubject(UserId: log.UserId),
        log.Value,
        log.CurrencyCode,
        log.PropertiesJson is null
            ? null
            : JsonSerializer.Deserialize<Dictionary<string, string?>>(log.PropertiesJson),
        log.MirroredInBrowser);

    /// <inheritdoc />
    public async Task<int> SendMissedAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Only the destinations that are configured are worth going back for: anything else
        // would be skipped for the same reason next time too
        var live = _destinations.Where(d => d.IsConfigured).ToList();
        if (live.Count == 0)
        {
            return 0;
        }

        // One timestamp serves the whole pass, so every age check compares against the same
        // moment.
        var now = DateTimeOffset.UtcNow;

        // The destinations' age limits decide how far back to look; per destination the
        // limit is applied again below
        var oldest = now - live.Max(d => d.MaxAge(false));

        // At most 300 events per call, oldest first; later ones wait for a following call.
        var candidates = await db.ConversionEvents
            .Where(e => e.OccurredAtUtc >= oldest)
            .OrderBy(e => e.OccurredAtUtc)
            .Take(300)
            .ToListAsync(ct);

        var ids = candidates.Select(e => e.Id).ToList();
        var deliveries = await db.ConversionDeliveries
            .Where(d => ids.Contains(d.EventLogId))
            .ToListAsync(ct);

        var accepted = 0;
        foreach (var log in candidates)
        {
            var mine = deliveries.Where(d => d.EventLogId == log.Id).ToList();

            // A destination is due only if the event is within its age limit for this mirroring
            // flag, it handles the event name, and it has no delivery row of any status for this
            // event, so failed rows are not resent here.
            var due = live.Where(d =>
                now - log.OccurredAtUtc < d.MaxAge(log.MirroredInBrowser)
                && d.Handles(log.EventName, log.MirroredInBrowser)
                && mine.All(x => x.Destination != d.Name)).ToList();

            if (due.Count == 0)
            {
                continue;
            }

            // The database lookup runs only for events with at least one due destination, and
            // Accepts is then checked on the completed event.
            var conversion = await CompleteSubjectAsync(db, Rebuild(log), ct);

            foreach (var destination in due.Where(d => d.Accepts(conversion)))
            {
                var delivery = new ConversionDelivery { EventLogId = log.Id, Destination = destination.Name };
                db.ConversionDeliveries.Add(delivery);
                mine.Add(delivery);
                await SendToAsync(destination, delivery, log, conversion, ct);
                if (delivery.Status == ConversionDeliveryStatus.Succeeded)
                {
                    accepted++;
                }
            }

            Summarise(log, mine);
            // Each event is saved before the next one is processed.
            await SaveQuietlyAsync(db, ct);
        }

        return accepted;
    }

    public async Task RememberAttributionAsync(Guid userId, AttributionInput input, CancellationToken ct)
    {
        // Nothing is stored for an empty user id or when neither touch is given.
        if (userId == Guid.Empty || (input.First is null && input.Last is null))
        {
            return;
        }

        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var row = await db.MarketingAttributions.FirstOrDefaultAsync(x => x.UserId == userId, ct);
            if (row is null)
            {
                row = new MarketingAttribution { UserId = userId };
                db.MarketingAttributions.Add(row);
            }

            // The visitor id is set only while the row has none.
            row.VisitorId ??= Clip(input.VisitorId, 64);

            // The first touch is written once and never changed.
            if (row.FirstSeenAtUtc is null && (input.First ?? input.Last) is { } first)
            {
                // Without a First touch, the Last touch also becomes the first one.
                row.FirstSource = Clip(first.Source, 100);
                row.FirstMedium = Clip(first.Medium, 100);
                row.FirstCampaign = Clip(first.Campaign, 150);
                row.FirstContent = Clip(first.Content, 150);
                row.FirstTerm = Clip(first.Term, 150);
                row.FirstClickType = Clip(first.ClickType, 20);
                row.FirstReferrer = Clip(first.Referrer, 300);
                row.FirstLandingPage = Clip(first.LandingPage, 300);
                row.FirstSeenAtUtc = first.At ?? DateTimeOffset.UtcNow;
            }

            // The last touch is replaced when its time is the same as or later than the stored
            // one; a missing time counts as now, so an undated touch replaces any stored time that
            // is not in the future.
            if (input.Last is { } last &&
                (row.LastSeenAtUtc is null || (last.At ?? DateTimeOffset.UtcNow) >= row.LastSeenAtUtc))
            {
                row.LastSource = Clip(last.Source, 100);
                row.LastMedium = Clip(last.Medium, 100);
                row.LastCampaign = Clip(last.Campaign, 150);
                row.LastClickType = Clip(last.ClickType, 20);
                row.LastSeenAtUtc = last.At ?? DateTimeOffset.UtcNow;
            }

            row.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are logged at debug level and not raised to the caller; cancellation still
            // propagates.
            _log.LogDebug(ex, "Could not store attribution for {UserId}", userId);
        }
    }

    /// <summary>
    /// Blank input becomes null; otherwise whitespace is trimmed and the rest cut to max, so "  abc
    /// " with max 2 gives "ab".
    /// </summary>
    private static string? Clip(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(max, value.Trim().Length)];

    public async Task RememberIdentityAsync(
        Guid userId, string? fbp, string? fbc, string? userAgent, string? ipAddress, string? sourceUrl,
        CancellationToken ct, string? gaClientId = null, string? country = null,
        string? city = null, string? region = null)
    {
        // An empty user id stores nothing.
        if (userId == Guid.Empty)
        {
            return;
        }

        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var row = await db.MarketingIdentities.FirstOrDefaultAsync(x => x.UserId == userId, ct);
            if (row is null)
            {
                row = new MarketingIdentity { UserId = userId };
                db.MarketingIdentities.Add(row);
            }

            // Only non-blank arguments overwrite stored values, so a call that lacks a key keeps
            // what was recorded earlier.
            if (!string.IsNullOrWhiteSpace(fbp)) row.Fbp = Trim(fbp, 200);
            if (!string.IsNullOrWhiteSpace(fbc)) row.Fbc = Trim(fbc, 400);
            if (!string.IsNullOrWhiteSpace(userAgent)) row.UserAgent = Trim(userAgent, 400);
            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                // The location is stored together with the address it belongs to.
                row.IpAddress = Trim(ipAddress, 64);
                // When an address is given, country, city and region are replaced with what was
                // passed, including null.
                row.Country = Trim(country, 8);
                row.City = Trim(city, 100);
                row.Region = Trim(region, 100);
            }
            if (!string.IsNullOrWhiteSpace(sourceUrl)) row.SourceUrl = Trim(sourceUrl, 500);
            if (!string.IsNullOrWhiteSpace(gaClientId)) row.GaClientId = Trim(gaClientId, 100);

            row.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Identity capture is best effort by design
            _log.LogDebug(ex, "Could not store marketing identity for {UserId}", userId);
        }
    }

    /// <summary>
    /// Save failures other than cancellation are logged and swallowed, so the callers' results
    /// stand even if the status update is lost.
    /// </summary>
    private async Task SaveQuietlyAsync(AppDbContext db, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Could not update conversion delivery status");
        }
    }

    /// <summary>
    /// Cuts to max characters without removing whitespace; null and short values pass through
    /// unchanged.
    /// </summary>
    private static string? Trim(string? value, int max) =>
        value is null || value.Length <= max ? value : value[..max];
}
