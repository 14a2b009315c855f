namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Delivery channel for out-of-band OTP codes (email + SMS).
/// </summary>
public interface IOtpSender
{
    /// <summary>
    /// `destination` semantics depend on the channel:
    /// - Email: the user's email address
    /// - SMS: the user's phone number (E.164 recommended)
    /// </summary>
    Task SendCodeAsync(string destination, string code, CancellationToken ct = default);
}
