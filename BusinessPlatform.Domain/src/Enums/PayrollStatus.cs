/*
 * Payroll run states, from draft through approval to paid.
 */
namespace BusinessPlatform.Domain.Enums;
public enum PayrollStatus { Draft = 0, Approved = 1, Paid = 2 }
