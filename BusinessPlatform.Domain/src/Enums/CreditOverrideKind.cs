/*
 * Kinds of credit override; values start at 1, which leaves zero undefined.
 */
namespace BusinessPlatform.Domain.Enums;
public enum CreditOverrideKind { Confirmed = 1, Permission = 2, Offline = 3, Checkout = 4 }
