/*
 * Pairs a referral code with a decimal available-credit amount for checkout.
 */
namespace BusinessPlatform.Application.Subscriptions;

public sealed record AffiliateCheckoutContextDto(string ReferralCode, decimal AvailableCredit);
