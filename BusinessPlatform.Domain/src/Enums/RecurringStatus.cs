/*
 * Recurring template states; Active is 0, Paused is 1 and Cancelled is 9.
 */
namespace BusinessPlatform.Domain.Enums;

public enum RecurringStatus { Active, Paused, Cancelled = 9 }
