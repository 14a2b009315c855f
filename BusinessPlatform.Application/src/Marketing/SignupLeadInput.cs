/*
 * Immutable records holding a signup lead's contact and campaign details and the network and
 * browser origin it came from.
 */
namespace BusinessPlatform.Application.Marketing;

public sealed record CaptureSignupLeadInput(
    string? Phone,
    string? Email,
    string? FullName,
    string? Kind,
    string? Locale,
    string? Source,
    string? Medium,
    string? Campaign,
    string? ReferralCode,
    string? LandingPage);

/// <summary>
/// Every origin field is nullable, so any of them may be absent.
/// </summary>
public sealed record LeadOrigin(
    string? IpAddress,
    string? Country,
    string? City,
    string? UserAgent);
