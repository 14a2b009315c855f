using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// The instant transaction SMS, modelled on the due reminders: ONE site rule (event switches + send hour + a live
/// message per event), a site switch the platform flips (SMS only fires once it sends), one autorun per store per day, and a log.
/// The accent in the rule's own comment follows its single use site — the sale is the point being messaged (<c>ForSaleAsync</c>).
/// </summary>
public interface IInstantSmsService
{
    /// <summary>The site's rule (read side) — each event's switch and its send hour/minute, plus the per-event live message and token lists.</summary>
    Task<InstantSmsRuleDto> GetAsync(CancellationToken ct);

    /// <summary>Save the switches. The draft does not affect the cron — nothing changes until Save is pressed.</summary>
    Task<Result<InstantSmsRuleDto>> SaveAsync(SaveInstantSmsRule input, CancellationToken ct);

    /// <summary>The most recent rows in the log, newest first, for the journal — the cron's look-back only ever covers today, so
    /// without this an autorun that fired in an earlier hour would leave the page saying it never ran.</summary>
    Task<IReadOnlyList<InstantSmsLogRow>> RecentAsync(int take, CancellationToken ct);

    /// <summary>The nightly run — the SAVED rule, this site only, gated twice: the store's PLATFORM switch must be on (else the
    /// store isn't even told what a message would have said) AND its own switch/hour (and the event's), and each (site, event)
    /// fires at most once a day. Returns how many fired.</summary>
    Task<int> RunAsync(DateTimeOffset nowUtc, CancellationToken ct);
}
