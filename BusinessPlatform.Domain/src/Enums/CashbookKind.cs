/*
 * Whether a cashbook entry is an expense or an income.
 */
namespace BusinessPlatform.Domain.Enums;
public enum CashbookKind { Expense, Income }
