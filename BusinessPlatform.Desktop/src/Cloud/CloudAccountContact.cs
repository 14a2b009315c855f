namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// Contact details of the cloud account: phone number and email address plus whether each has been verified
/// </summary>
/// <param name="Phone">Phone number, nullable</param>
/// <param name="Email">Email address, nullable</param>
/// <param name="EmailVerified">Whether the email address has been verified</param>
/// <param name="PhoneVerified">Whether the phone number has been verified</param>
public sealed record CloudAccountContact(string? Phone, string? Email, bool EmailVerified, bool PhoneVerified);
