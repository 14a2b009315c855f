/*
 * Whether attendance was entered manually or by self check-in.
 */
namespace BusinessPlatform.Domain.Enums;
public enum AttendanceSource { Manual = 0, SelfCheckIn = 1 }
