using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// The due-reminder engine, modelled on the customer-payment reminders: ONE site rule (auto-run days, send hour, items,
/// days-threshold) that's previewed before sending and driven by a daily cron.
/// </summary>
public interface IDueReminderService
{
    /// <summary>The site's rule (read side) — its enabled checkboxes drive the preview/send lists.</summary>
    Task<DueReminderRuleDto> GetAsync(CancellationToken ct);

    /// <summary>Save the switches. The draft does not affect the cron — nothing changes until Save is pressed.</summary>
    Task<Result<DueReminderRuleDto>> SaveAsync(SaveDueReminderRule input, CancellationToken ct);

    /// <summary>What WOULD run for a candidate rule, today, right now — each enabled checkbox's sendable list. Draft-aware.</summary>
    Task<Result<DueReminderPreviewDto>> PreviewAsync(SaveDueReminderRule draft, CancellationToken ct);

    /// <summary>The cron entry point: the SAVED rule, today, this site, future-calling-local IS today (no shift).
    /// Messages whose source item has a later/different payment recorded since they were logged are skipped at send-time.</summary>
    Task RunAsync(DateOnly today, CancellationToken ct);
}
