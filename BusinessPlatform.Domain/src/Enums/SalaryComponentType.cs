/*
 * Whether a salary component adds to pay or deducts from it.
 */
namespace BusinessPlatform.Domain.Enums;
public enum SalaryComponentType { Earning = 0, Deduction = 1 }
