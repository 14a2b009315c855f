namespace BusinessPlatform.Application.Messaging;

/// <summary>Single-page read of which notifications are due but still
/// unsent, deepest backlog first — the admin page's drill-down behind the
/// earliest-skipped warning.</summary>
public interface IMessagingQueueService
{
    /// <summary>
    /// Takes no parameters; always one page, with no paging input.
    /// </summary>
    Task<MessagingQueueDto> GetAsync(CancellationToken ct);
}
