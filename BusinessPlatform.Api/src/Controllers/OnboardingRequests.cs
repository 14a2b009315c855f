/*
 * Request and response records for the onboarding endpoints, whose DataAnnotations attributes let
 * the controller's ApiController binding reject invalid bodies with a 400 before any command is
 * sent.
 */
using System.ComponentModel.DataAnnotations;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Only Email is required and must look like an address; every other field defaults when omitted.
/// </summary>
public sealed record OnboardingInitRequest([Required, EmailAddress] string Email, string? FullName = null, string? Phone = null,
                                           string? Locale = null, bool MarketingOptIn = false, string? ReferralCode = null);

public sealed record VerifyEmailRequest([Required] string Token);

public sealed record VerificationCodeRequest(OtpChannel Channel);

public sealed record VerificationConfirmRequest(OtpChannel Channel, [Required] string Code);

public sealed record AvailabilityDto(bool EmailTaken, bool PhoneTaken);

/// <summary>
/// The login must be 3 to 254 characters long.
/// </summary>
public sealed record LoginNameRequest([Required, MinLength(3), MaxLength(254)] string Login);

public sealed record LoginNameDto(string UserName);

/// <summary>
/// Only the first three values must be given; the verification flags default to false and contact
/// details to null.
/// </summary>
public sealed record OnboardingStateDto(bool EmailVerified, bool IsOwner, EntitlementDto Entitlement,
                                        bool PhoneVerified = false, bool Verified = false, string? Phone = null, string? Email = null);
