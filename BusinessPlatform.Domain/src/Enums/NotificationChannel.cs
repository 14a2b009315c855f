/*
 * Enums for notifications: delivery channel, transactional or marketing kind, and delivery status
 * from pending through read.
 */
namespace BusinessPlatform.Domain.Enums;

public enum NotificationChannel
{
    Sms,
    WhatsApp,
    Email
}

public enum NotificationKind
{
    Transactional,
    Marketing
}

public enum NotificationStatus
{
    Pending,
    Queued,
    Sent,
    Delivered,
    Failed,
    Read,
    HandedOff
}
