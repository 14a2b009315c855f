namespace BusinessPlatform.Application.Marketing;

/// <summary>A delivery target for conversion telemetry. The fan-out
/// calls <see cref="Accepts"/> per destination; destinations that don't
/// match the event skip it without being invoked.</summary>
public interface IConversionDestination
{
    /// <summary>Display/log name, e.g. "Facebook CAPI", "GA4".</summary>
    string Name { get; }

    /// <summary>Whether credentials/ids are present.</summary>
    bool IsConfigured { get; }

    /// <summary>Best-effort delivery. Returns an (ok, detail) tuple; must
    /// never throw on provider errors — those are non-ok results.</summary>
    Task<(bool ok, string detail)> SendAsync(
        ConversionEvent conversion,
        CancellationToken ct);

    /// <summary>Whether this destination is intended to receive the
    /// event, before SendAsync is invoked. The default returns true so
    /// a destination that doesn't care participates without
    /// overriding.</summary>
    bool Handles(string eventName, bool mirroredInBrowser) => true;

    /// <summary>The maximum age the destination will deliver, given the
    /// browser-pixel mirror state: 2 days for browser-mirrored events,
    /// 7 days otherwise, each less a 1h safety margin.</summary>
    TimeSpan MaxAge(bool mirroredInBrowser) =>
        TimeSpan.FromDays(mirroredInBrowser ? 2 : 7) - TimeSpan.FromHours(1);

    /// <summary>Per-event delivery predicate; by default it consults
    /// <see cref="Handles"/> with the conversion's event name and
    /// mirror state.</summary>
    bool Accepts(ConversionEvent conversion) =>
        Handles(conversion.EventName, conversion.MirroredInBrowser);
}
