/*
 * Defines two enums: the events that raise an instant SMS, and that SMS's delivery state.
 */
namespace BusinessPlatform.Domain.Notifications;

public enum InstantSmsEvent { Sale = 0, Booking = 1, Payment = 2, OrderReady = 3 }

public enum InstantSmsStatus { Pending = 0, Sent = 1, Failed = 2 }
