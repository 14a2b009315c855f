/*
 * Appointment states; Cancelled and NoShow sit apart at 9 and 10.
 */
namespace BusinessPlatform.Domain.Enums;
public enum AppointmentStatus { Scheduled = 0, Confirmed = 1, InProgress = 2, Completed = 3, Ready = 4, Cancelled = 9, NoShow = 10 }
