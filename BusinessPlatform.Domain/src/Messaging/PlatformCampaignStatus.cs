namespace BusinessPlatform.Domain.Messaging;

// Lifecycle of a platform broadcast campaign. Distinct from the business
// `Campaign` table status — different audience, different cadence.
public enum PlatformCampaignStatus : short
{
    /// <summary>
    /// The enum is backed by short. Completed and Cancelled end the campaign, while Scheduled and
    /// Sending are still in flight.
    /// </summary>
    Scheduled = 0,   // accepted; firing at ScheduledFor
    Sending = 1,     // dispatch in progress
    Completed = 2,   // terminal — all recipients processed
    Cancelled = 3    // owner cancelled before/during dispatch
}
