namespace BusinessPlatform.Application.Messaging;

/// <summary>Global on/off gates for automated outreach. Each switch is independent of
/// the others, so a single channel can be stopped without touching the rest.</summary>
public sealed record OutreachAutomationSwitches(
    bool LifecycleEmail,
    bool LifecycleSms,
    bool CampaignEmail,
    bool CampaignSms,
    int MarketingDailyCap = 1);
