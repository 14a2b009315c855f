/*
 * Result record of Sent, Failed and Skipped counts, with an optional WhatsAppUrl and Error that
 * both default to null.
 */
namespace BusinessPlatform.Application.Marketing;
public sealed record LeadContactResultDto(int Sent, int Failed, int Skipped, string? WhatsAppUrl = null, string? Error = null);
