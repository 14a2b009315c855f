/*
 * Declares one-time-password helpers for secret creation, provisioning URI building, and code
 * checking with a default window of 1, and generates ten recovery codes unless told otherwise.
 */
namespace Aegis.Security.Core.Abstractions;

/// <summary>TOTP / HOTP / recovery code helpers.</summary>
public interface IOtpService
{
    string GenerateSecret();
    string GenerateProvisioningUri(string issuer, string userName, string secret);
    bool ValidateCode(string secret, string code, int window = 1);
    IReadOnlyList<string> GenerateRecoveryCodes(int count = 10);
}
