/*
 * Reasons for a cash mismatch; numbering starts at 1, so zero is undefined.
 */
namespace BusinessPlatform.Domain.Enums;
public enum CashMismatchReason { CountingError = 1, MissingEntry = 2, ChangeGiven = 3, TheftLost = 4, BankCharge = 5, MfsCharge = 6, Other = 7, CommissionCredited = 8 }
