namespace BusinessPlatform.Application.Accounts;

public sealed record AccountProfileDto(
    Guid UserId,
    string Email,
    string? FullName,
    string? Phone,
    bool EmailVerified,
    DateTimeOffset? EmailVerifiedAtUtc,
    string? PreferredLocale,
    bool MarketingOptIn,
    bool PhoneVerified = false,
    DateTimeOffset? PhoneVerifiedAtUtc = null,
    bool Verified = false);

/// <summary>
/// v2.8 — a phone-registered customer signs in with the phone in either the legacy bare
/// form (01…) or +88-prefixed; the seeded admin with the bare +88-stripped form (88…) too.
/// Login compares the TYPED identifier against every stored form, so the account is
/// reachable however the phone is written. Registration+OTP stays on canonical bare-11.
/// </summary>
public static class PhoneIdentity
{
	/// <summary>Synthesised email belongs to no one — the OTP flow owns no mailbox for it.</summary>
	public const string DerivedDomain = "@phone.cytanex";

	/// <summary>
	/// Null and surrounding whitespace are tolerated; the domain match ignores case.
	/// </summary>
	public static bool IsDerivedEmail(string? email) =>
		(email ?? string.Empty).Trim().EndsWith(DerivedDomain, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Normalise any BD phone spelling to canonical 11-digit local form (01XXXXXXXXX).
	/// Strips non-digits, drops the 88 of an 880 country code, restores a leading 0 from a bare
	/// 10-digit (1…) spelling, then requires the 01[3-9] BD mobile shape. Returns null
	/// for anything that is not a valid BD mobile.
	/// </summary>
	public static string? CanonicalBdMobile(string? raw)
	{
		// Stripping non-digits first lets spaces, dashes and a leading plus all reduce to one
		// digit string, so "+880 1712-345678" becomes "8801712345678".
		var digits = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());
		// Dropping two digits keeps the trailing 0 of 880, so "8801712345678" becomes
		// "01712345678"; a bare "88" without that 0 is left as is.
		if (digits.StartsWith("880")) digits = digits[2..];          // +88/88 country code
		if (digits.Length == 10 && digits.StartsWith('1')) digits = "0" + digits; // bare 1… form
		// Anything still off the 11-digit 01[3-9] shape, including empty or null input, yields
		// null.
		return System.Text.RegularExpressions.Regex.IsMatch(digits, @"^01[3-9][0-9]{8}$") ? digits : null;
	}

	/// <summary>
	/// Every username form a login typed in any spelling could match (canonical bare-11,
	/// +88-prefixed, 88-prefixed) — lookup checks all, registration always writes bare.
	/// </summary>
	public static string[] UserNameForms(string canonical) =>
		[canonical, "+88" + canonical, "88" + canonical];
}

public sealed record EmailVerificationResult(Guid UserId, string Email);
