/*
 * Leave categories, including unpaid leave, with fixed numeric values.
 */
namespace BusinessPlatform.Domain.Enums;
public enum LeaveType { Annual = 0, Casual = 1, Sick = 2, Unpaid = 3 }
