/*
 * Immutable records carried in and out of outreach messaging: a recipient, a send request, the
 * counts a send reports, and a rendered preview.
 */
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Application.Messaging;

public sealed record OutreachRecipientDto(Guid UserId, string Email, string Name, string? Phone, Guid? BusinessId, string? BusinessName, string Reason);

/// <summary>
/// Only TemplateKey must be given; every other member defaults to null, false or the Email channel.
/// </summary>
public sealed record SendOutreachInput(
    string TemplateKey,
    Guid? UserId = null,
    string? Segment = null,
    string? Message = null,
    string? Subject = null,
    int? Limit = null,
    bool IgnoreRepeatGuard = false,
    OutreachChannel Channel=OutreachChannel.Email,
    string? Language = null);

/// <summary>
/// Error and WhatsAppUrl default to null, so a result can be built from the counts and batch id
/// alone.
/// </summary>
public sealed record OutreachSendResultDto(int Sent, int Queued, int Skipped, int Failed, Guid? BatchId, string? Error = null, string? WhatsAppUrl = null);

public sealed record OutreachPreviewDto(string Subject, string Html, string ToEmail, string ToName, string? Text = null, string? ToPhone = null);
