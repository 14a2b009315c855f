/*
 * Whether a reminder is still pending or already sent.
 */
namespace BusinessPlatform.Domain.Enums;
public enum ReminderStatus { Pending, Sent }
