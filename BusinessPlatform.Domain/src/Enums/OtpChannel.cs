/*
 * How a one-time code is sent, and what it is for.
 */
namespace BusinessPlatform.Domain.Enums;

public enum OtpChannel
{
    Sms,
    Email
}

public enum OtpPurpose
{
    AccountVerification,
    PasswordReset
}
