namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// De verzendstatus van één tracking-bestemming voor het dashboard: geconfigureerd,
/// bron van de configuratie, verzonden en mislukte verzendingen in de laatste 30 dagen,
/// de laatste geslaagde verzending en de laatste fout.
/// </summary>
public sealed record TrackingDestinationStatus(
    string Name,
    bool Configured,
    string Source,
    int Sent30d,                 // verzonden in de laatste 30 dagen
    int Failed30d,               // fouten in de laatste 30 dagen
    DateTimeOffset? LastSentAtUtc,
    string? LastError);
