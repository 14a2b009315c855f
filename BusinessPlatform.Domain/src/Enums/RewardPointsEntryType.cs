/*
 * Reward point ledger entries: earned, redeemed or adjusted.
 */
namespace BusinessPlatform.Domain.Enums;
public enum RewardPointsEntryType { Earn = 0, Redeem = 1, Adjust = 2 }
