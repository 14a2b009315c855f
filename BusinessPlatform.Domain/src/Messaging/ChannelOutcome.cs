namespace BusinessPlatform.Domain.Messaging;

// Per-channel journey outcome for a notice recipient. NotRequested =
// the campaign's matrix didn't ask for this channel (or the campaign
// has no matrix and this is legacy push).
public enum ChannelOutcome : short
{
    /// <summary>
    /// NotRequested is 0, so an outcome never set reads as not asked for rather than pending.
    /// </summary>
    NotRequested = 0,
    Pending = 1,    // gate / transport pipeline hasn't decided yet
    Sent = 2,
    Failed = 3,
    Skipped = 4     // gate denied (quiet hours, off, rate-cap)
}
