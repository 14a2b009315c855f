namespace BusinessPlatform.Application.Marketing;

/// <summary>שורת דו&quot;ח: כמה אירועים מסוג X ועד לאיזה יעדים הגיעו (ספירת לוג).</summary>
public sealed record EventReconciliationRow(
    string EventName,
    int Recorded,
    int MirroredInBrowser,
    decimal Value,
    IReadOnlyDictionary<string, DestinationCounts> ByDestination);

/// <summary>Sent/Failed/Pending לכל יעד עבור שם אירוע אחד.</summary>
public sealed record DestinationCounts(int Sent, int Failed, int Pending,
    int Expected = 0, int ViaBrowser = 0, int Missed = 0, int Resendable = 0);

/// <summary>שורת כשל במעקב, עם פרטי אבחון מלאים.</summary>
public sealed record TrackingFailureDto(
    Guid EventLogId,
    string EventName,
    string EventId,
    string Destination,
    string Error,
    int Attempts,
    DateTimeOffset CreatedAtUtc);

/// <summary>חבילת דו&quot;ח המעקב — ספירת Recorded לעומת MirroredInBrowser, כשלים אחרונים, כל היעדים שהאירועים נשלחו אליהם.</summary>
public sealed record TrackingReportDto(
    int Days,
    IReadOnlyList<string> Destinations,
    IReadOnlyList<EventReconciliationRow> Events,
    IReadOnlyList<TrackingFailureDto> Failures);
