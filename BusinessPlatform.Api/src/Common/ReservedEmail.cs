using System.Security.Claims;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// The email domains reserved for the demo and template data. Such an address is shared by demo visitors and is
/// never owned by an account.
/// </summary>
public static class ReservedEmail
{
    /// <summary>The domains themselves, including the leading '@'.</summary>
    private static readonly string[] Domains = ["@demo.example", "@demo-template.example"];

    /// <summary>
    /// True when the address is reserved and is not the email claim of the given user.
    /// </summary>
    public static bool IsBorrowed(ClaimsPrincipal user, string email)
    {
        // Addresses off the reserved domains are never borrowed, whatever the claims say.
        if (!IsReserved(email)) return false;
        // The short "email" claim is preferred over the ClaimTypes.Email URI.
        var actual = user.FindFirstValue("email") ?? user.FindFirstValue(ClaimTypes.Email);
        // Trimmed, case-insensitive match; a user with no email claim borrows every reserved
        // address.
        return !string.Equals(actual?.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for any address on a reserved demo domain.</summary>
    public static bool IsReserved(string email) =>
        email is not null && Domains.Any(d => email.Trim().EndsWith(d, StringComparison.OrdinalIgnoreCase));
}
