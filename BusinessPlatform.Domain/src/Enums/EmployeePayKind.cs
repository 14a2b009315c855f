/*
 * Kinds of pay adjustment, from bonus and overtime through to deduction.
 */
namespace BusinessPlatform.Domain.Enums;
public enum EmployeePayKind { Bonus = 0, Incentive = 1, Commission = 2, Overtime = 3, ExtraPay = 4, Deduction = 5 }
