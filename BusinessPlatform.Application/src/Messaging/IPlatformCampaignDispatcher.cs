namespace BusinessPlatform.Application.Messaging;

/// <summary>Background driver for campaigns — ONE scheduled job runs
/// StartDueAsync + TickAsync alongside the other CRM jobs.</summary>
public interface IPlatformCampaignDispatcher
{
    /// <summary>Queue due scheduled campaigns.</summary>
    Task<int> StartDueAsync(CancellationToken ct);

    /// <summary>Build and flush up to <paramref name="batchSize"/>
    /// recipients across the queue, soonest campaign first.</summary>
    Task<int> TickAsync(int batchSize, CancellationToken ct);
}
