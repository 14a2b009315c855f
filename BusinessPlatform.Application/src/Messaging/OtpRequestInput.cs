using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Messaging;

/// <summary>Request an OTP code for a destination (phone or email).</summary>
public sealed record OtpRequestInput(
    OtpPurpose Purpose,
    OtpChannel Channel,
    string Destination,
    Guid? UserId = null);

/// <summary>Result of <see cref="OtpRequestInput"/>.</summary>
public sealed record OtpRequestResultDto(
    string Destination,
    int ExpiresInSeconds,
    int ResendAfterSeconds);

/// <summary>Verify a previously-issued OTP.</summary>
public sealed record OtpVerifyInput(
    OtpPurpose Purpose,
    OtpChannel Channel,
    string Destination,
    string Code,
    Guid? UserId = null);

/// <summary>Result of <see cref="OtpVerifyInput"/>.</summary>
public sealed record OtpVerifyResultDto(
    bool Verified,
    string? ResetToken = null,
    string? Email = null);
