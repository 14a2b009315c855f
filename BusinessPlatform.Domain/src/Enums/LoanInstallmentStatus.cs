/*
 * Whether a loan installment is still pending or already paid.
 */
namespace BusinessPlatform.Domain.Enums;
public enum LoanInstallmentStatus { Pending = 0, Paid = 1 }
