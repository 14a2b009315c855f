/*
 * Booking lifecycle states; Cancelled and NoShow use 9 and 10.
 */
namespace BusinessPlatform.Domain.Enums;
public enum BookingStatus { Reserved = 0, Confirmed = 1, CheckedIn = 2, CheckedOut = 3, Cancelled = 9, NoShow = 10 }
