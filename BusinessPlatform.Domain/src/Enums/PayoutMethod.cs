/*
 * Payout channels: wallets, bank, subscription credit, or a manual payout.
 */
namespace BusinessPlatform.Domain.Enums;
public enum PayoutMethod { Bkash = 0, Nagad = 1, Rocket = 2, Bank = 3, SubscriptionCredit = 4, Manual = 5 }
