namespace BusinessPlatform.Application.Messaging;

/// <summary>Drains due outreach_logs rows out of email_outbox. One CRM
/// scheduled job runs it alongside the lifecycle/segment jobs, and every
/// manual send flushes through the same call.</summary>
public interface IOutreachDispatcher
{
    /// <summary>Sends up to <paramref name="max"/> due rows; returns how many
    /// were handled.</summary>
    Task<int> DrainAsync(int max, CancellationToken ct);
}
