/*
 * Review state of a submitted payment: submitted, verified or rejected.
 */
namespace BusinessPlatform.Domain.Enums;

public enum PaymentVerificationStatus
{
    Submitted = 0,
    Verified = 1,
    Rejected = 2
}
