/*
 * Immutable records carry audience-preview requests and results and campaign template data, built
 * from the domain's filter and channel types.
 */
using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// WhatsApp defaults to zero, so callers that omit it still compile; SMS segments and cost may be
/// null.
/// </summary>
public sealed record AudiencePreviewDto(
    int Total,
    bool Truncated,
    int Push,
    int InApp,
    int Email,
    int Sms,
    int HeldByCap,
    int Unsubscribed,
    int? SmsSegments,
    decimal? SmsCost,
    int FrequencyCapHours,
    int WhatsApp = 0);

/// <summary>
/// Unless set, inputs use the marketing category, no fallback, and keep the frequency cap.
/// </summary>
public sealed record AudiencePreviewInput(
    AudienceFilter Filter,
    CampaignChannels Channels,
    string Category = "marketing",
    bool Fallback = false,
    bool IgnoreFrequencyCap = false,
    string? BodyBn = null,
    string? BodyEn = null);

public sealed record CampaignTemplateDto(
    string Key,
    string Name,
    string Purpose,
    string Category,
    CampaignChannels SuggestedChannels,
    AudienceFilter SuggestedFilter,
    string TitleBn,
    string TitleEn,
    string BodyBn,
    string BodyEn,
    string LinkPath);
