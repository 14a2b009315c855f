/*
 * A queued message with a type and payload. ProcessedAtUtc stays null until it is set, and
 * Attempts starts at zero, with Error and NextAttemptAtUtc alongside.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Audit;
public class OutboxMessage : EntityBase
{
    public Guid? BusinessId { get; set; }
    public string Type { get; set; } = default!;
    public string? Payload { get; set; }
    public DateTimeOffset OccurredAtUtc { get; set; }
    public DateTimeOffset? ProcessedAtUtc { get; set; }
    public int Attempts { get; set; } = 0;
    public string? Error { get; set; }
    public DateTimeOffset? NextAttemptAtUtc { get; set; }
}
