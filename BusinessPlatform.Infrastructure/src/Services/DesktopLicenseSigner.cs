using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Loads the desktop activation signing key from configuration and exposes it for the lifetime of
/// the object. If the configured key is missing or unparseable the constructor leaves
/// <see cref="Key"/> null, which means desktop activation is disabled.
/// </summary>
public sealed class DesktopLicenseSigner : IDisposable
{
    public ECDsa? Key { get; }

    public DesktopLicenseSigner(IOptions<DesktopLicensingOptions> options, ILogger<DesktopLicenseSigner> log)
    {
        var pem = options.Value.SigningKeyPem;
        // Missing or whitespace-only key returns early, leaving Key null and activation disabled.
        if (string.IsNullOrWhiteSpace(pem)) return;

        try
        {
            var ecdsa = ECDsa.Create();
            // Turns literal backslash-n pairs into real newlines first; otherwise a single-line
            // key would fail to parse.
            ecdsa.ImportFromPem(pem.Replace("\\n", "\n").AsSpan());
            Key = ecdsa;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            // Only argument and cryptographic errors are caught; any other exception still fails
            // construction.
            log.LogError("DesktopLicensing:SigningKeyPem is not a valid EC private key; desktop activation is disabled.");
        }
    }

    /// <summary>
    /// Key is null when loading failed, so only a loaded key is disposed.
    /// </summary>
    public void Dispose() => Key?.Dispose();
}
