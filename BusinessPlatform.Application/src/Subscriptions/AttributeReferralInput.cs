/*
 * Input record where only OwnerEmail is required; AccruePastPayments defaults to false and Code to
 * null.
 */
namespace BusinessPlatform.Application.Subscriptions;

public sealed record AttributeReferralInput(
    string OwnerEmail,
    bool AccruePastPayments = false,
    string Code = null);
