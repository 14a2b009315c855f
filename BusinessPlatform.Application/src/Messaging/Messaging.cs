/*
 * Declares the input for creating a messaging campaign and a per-channel count summary.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// The last three parameters default to false, false and null, so callers may omit them; the title
/// and body each come in Bn and En variants.
/// </summary>
public sealed record CreateCampaignInput(
    Guid ClientRequestId,
    string Name,
    string Category,
    AudienceFilter Filter,
    CampaignChannels Channels,
    bool Fallback,
    string TemplateKey,
    string TitleBn, string TitleEn, string BodyBn, string BodyEn,
    string? LinkPath,
    DateTime? ScheduledAtLocal,
    bool OverrideQuietHours = false,
    bool IgnoreFrequencyCap = false,
    string? OfferCode = null);

/// <summary>
/// Four integer counts, one per delivery outcome.
/// </summary>
public sealed record ChannelCountsDto(int Sent, int Failed, int Skipped, int Pending);
