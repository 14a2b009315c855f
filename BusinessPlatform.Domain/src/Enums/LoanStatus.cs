/*
 * Loan lifecycle states: active, closed or cancelled.
 */
namespace BusinessPlatform.Domain.Enums;
public enum LoanStatus { Active = 0, Closed = 1, Cancelled = 2 }
