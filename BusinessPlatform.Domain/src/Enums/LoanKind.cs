/*
 * Loan source kinds; Other is set apart at 99.
 */
namespace BusinessPlatform.Domain.Enums;
public enum LoanKind { Bank = 0, Personal = 1, Other = 99 }
