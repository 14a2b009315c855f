using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Support;

/// <summary>
/// One recorded error: a response>=500, a slow request, or an error submitted from a tenant app.
/// Recurring failures are one row counted in Occurrences, not a row each.
/// UserId is identity.users (Aegis), people not a tenant, so this needs no RLS.
/// </summary>
public class ErrorLog : EntityBase
{
    /// <summary>When the error was first seen.</summary>
    public DateTimeOffset OccurredAtUtc { get; set; }
    /// <summary>
    /// The severity of the fault. Source, Event and Message describe it, and Fingerprint groups
    /// recurrences of it.
    /// </summary>
    public ErrorLevel Level { get; set; }
    /// <summary>Payload-free name of what failed, e.g. &quot;api&quot; or &quot;client&quot;.</summary>
    public string Source { get; set; } = null!;
    /// <summary>What the row describes.</summary>
    public string? Category { get; set; }
    /// <summary>The record-site event in dot notation (db.deadlock, outbox.handler_failed).</summary>
    public string? Event { get; set; }
    /// <summary>
    /// Stored with the first occurrence. Later repeats bump Occurrences instead of adding a row.
    /// </summary>
    public string Message { get; set; } = null!;
    /// <summary>Stack trace or deterministic payload, never connection parameters.</summary>
    public string? Detail { get; set; }
    /// <summary>Identifies a recurring fault so it lands on one row.</summary>
    public string Fingerprint { get; set; } = null!;

    /// <summary>
    /// Request context, set only for errors raised while serving an HTTP request. All of it is null
    /// for app-submitted errors.
    /// </summary>
    public string? Method { get; set; }
    public string? Path { get; set; }
    public int? StatusCode { get; set; }
    public string? TraceId { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// An optional tenant reference, used for filtering only. It is not an RLS key.
    /// </summary>
    public Guid? BusinessId { get; set; }
    public string? IpAddress { get; set; }
    public string? Country { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>The reporting build.</summary>
    public string? AppVersion { get; set; }

    /// <summary>
    /// Starts at 1 for the first sighting and grows with each repeat on the same Fingerprint.
    /// OccurredAtUtc stays at the first sighting.
    /// </summary>
    public int Occurrences { get; set; } = 1;
}
