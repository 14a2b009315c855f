/*
 * Leave request states: pending, approved, rejected or cancelled.
 */
namespace BusinessPlatform.Domain.Enums;
public enum LeaveStatus { Pending = 0, Approved = 1, Rejected = 2, Cancelled = 3 }
