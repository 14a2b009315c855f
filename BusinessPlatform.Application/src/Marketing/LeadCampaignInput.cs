/*
 * Input record pairing a message text with an optional Limit, which defaults to null.
 */
namespace BusinessPlatform.Application.Marketing;

public sealed record LeadCampaignInput(string Message, int? Limit = null);
