using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Application.Messaging;

/// <summary>A campaign as the Manage page's list and detail screen render it.</summary>
public sealed record CampaignSummaryDto(
    Guid Id,
    string Name,
    string? Category,
    string AudienceKind,
    PlatformCampaignStatus Status,
    CampaignChannels Channels,
    DateTimeOffset ScheduledAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    int RecipientCount,
    ChannelCountsDto Push,
    ChannelCountsDto InApp,
    ChannelCountsDto Email,
    ChannelCountsDto Sms,
    int Clicked,
    DateTimeOffset CreatedAtUtc,
    ChannelCountsDto? WhatsApp = null,
    string? Error = null);

/// <summary>The full campaign — its audience, per-language copy and
/// delivery-window overrides — for the campaign detail screen. The copy is present
/// for an ad hoc campaign and absent for a template-backed one, whose copy lives in
/// the template.</summary>
public sealed record CampaignDetailDto(
    CampaignSummaryDto Summary,
    AudienceFilter Filter,
    bool Fallback,
    string? TemplateKey,
    string? TitleBn,
    string? TitleEn,
    string? BodyBn,
    string? BodyEn,
    string? LinkPath,
    bool OverrideQuietHours,
    bool IgnoreFrequencyCap,
    int InAppRead);
