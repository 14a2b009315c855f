using Aegis.Security.Core.Abstractions;
using System.Security.Cryptography;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>TOTP / otpauth implementation. Targets Google Authenticator and compatible apps by adhering to the
/// de-facto spec: HMAC-SHA1, 6 digits, 30-second step, Base32 secret.</summary>
public sealed class TotpService : IOtpService
{
    /// <summary>Generate a 20-byte (160-bit) RFC 4648 Base32 secret (standard authenticator secret size).</summary>
    public string GenerateSecret()
    {
        // 20 bytes encode to exactly 32 Base32 characters (160 bits / 5), so no '=' padding
        // appears; the TrimEnd keeps that true if the size changes.
        var data = RandomNumberGenerator.GetBytes(20);
        return OtpNet.Base32Encoding.ToString(data).TrimEnd('=');
    }

    /// <summary>Build the otpauth:// URI. Authenticator apps honor the standard query params.</summary>
    public string GenerateProvisioningUri(string issuer, string userName, string secret)
    {
        // [issuer]:[accountname]?secret=[secret]&issuer=[issuer]&algorithm=SHA1&digits=6&period=30
        var i = Uri.EscapeDataString(issuer);
        // Issuer and account are escaped so a ':' or '@' in either cannot split the label; the
        // secret is already URI-safe Base32.
        var a = Uri.EscapeDataString(userName);
        // These parameters must match the Totp settings in ValidateCode, or the app produces codes
        // that never verify.
        return $"otpauth://totp/{i}:{a}?secret={secret}&issuer={i}&algorithm=SHA1&digits=6&period=30";
    }

    /// <summary>Validate a 6-digit TOTP code with a tolerance window (default ±1 step ≈ ±30s).</summary>
    public bool ValidateCode(string secret, string code, int window = 1)
    {
        if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code)) return false;
        try
        {
            // Malformed Base32 or a non-numeric code throws inside OtpNet; the catch turns any
            // such failure into a plain rejection.
            var totp = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret), 30, OtpNet.OtpHashMode.Sha1, 6);
            // A window of 1 accepts the previous, current and next 30-second step, so a code stays
            // valid for up to about 90 seconds.
            return totp.VerifyTotp(code, out _, new OtpNet.VerificationWindow(window, window));
        }
        catch { return false; }
    }

    /// <summary>Generate single-use one-time backup codes. Returned raw; the caller must store HASHES only and display the raw ones once.</summary>
    public IReadOnlyList<string> GenerateRecoveryCodes(int count = 10)
    {
        var list = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            // 5 random bytes give 40 bits, shown as 10 hex characters.
            var bytes = RandomNumberGenerator.GetBytes(5); // 10 hex chars
            var sb = new System.Text.StringBuilder(11);
            for (var k = 0; k < bytes.Length; k++)
            {
                sb.Append(bytes[k].ToString("x2"));
                // The dash after the second byte gives the form "abcd-ef0123", 11 characters in
                // all, which is why the builder is sized to 11.
                if (k == 1) sb.Append('-');
            }
            list.Add(sb.ToString());
        }
        return list;
    }
}
