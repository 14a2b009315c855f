using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>إظهار حملة رسائل جماعيّة.</summary>
public sealed record CampaignDto(
    Guid Id,
    string Name,
    NotificationChannel Channel,
    Guid? TemplateId,
    CampaignStatus Status,
    DateTimeOffset? ScheduledAtUtc,
    int RecipientCount);

// =====================================================================
// المنبّهات / المتابعة
// =====================================================================

/// <summary>طلب إنشاء منبّه.</summary>
public sealed record CreateReminder(string Title, DateOnly RemindOn, Guid? PartyId, string? Note);

/// <summary>إظهار منبّه في مركز التنبيهات.</summary>
public sealed record ReminderDto(
    Guid Id,
    string Title,
    string? Note,
    Guid? PartyId,
    string? PartyName,
    DateOnly RemindOn,
    bool IsSent,
    DateTimeOffset? SentAtUtc,
    bool IsFollowUp = false);

// =====================================================================
// الإعلانات العامّة
// =====================================================================

/// <summary>إرسال إعلانٍ عامٍّ بمركز التنبيهات.</summary>
public sealed record SendAnnouncement(string Title, string Body, string LinkUrl, string Audience, string UserEmail);

/// <summary>نتيجة إرسال الإعلان.</summary>
public sealed record AnnouncementResult(int UsersNotified, int InboxRowsCreated);
