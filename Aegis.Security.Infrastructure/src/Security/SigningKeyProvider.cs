using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>Owns the JWT signing material (RSA preferred; symmetric fallback).</summary>
public sealed class SigningKeyProvider : ISigningKeyProvider, IDisposable
{
    /// <summary>
    /// Read once at construction; later changes to the options do not affect the keys this instance
    /// signs or validates with.
    /// </summary>
    private readonly AegisOptions _opts;
    private readonly SigningCredentials _active;
    private readonly string _kid;
    private readonly List<SecurityKey> _validationKeys = new();
    private RSA? _activeRsa;
    private RSA? _prevRsa;

    public SigningKeyProvider(IOptions<AegisOptions> opts, ILogger<SigningKeyProvider>? log = null)
    {
        _opts = opts.Value;
        _kid = _opts.Jwt.Kid;

        // Any algorithm value other than "RS256" (case-insensitive), including an empty one, takes
        // the symmetric HMAC path below.
        if (string.Equals(_opts.Jwt.Algorithm, "RS256", StringComparison.OrdinalIgnoreCase))
        {
            _activeRsa = RSA.Create();
            if (!string.IsNullOrWhiteSpace(_opts.Jwt.PrivateKeyPath) && File.Exists(_opts.Jwt.PrivateKeyPath))
                _activeRsa.ImportFromPem(File.ReadAllText(_opts.Jwt.PrivateKeyPath));
            else
            {
                // NOTE: an ephemeral key means tokens cannot survive a restart and cannot be
                // validated by other instances. Configure a persisted key for production.
                _activeRsa.KeySize = 2048;
                log?.LogWarning("Aegis JWT: no RSA private key configured (Aegis:Jwt:PrivateKeyPath) — using an EPHEMERAL key. All issued tokens become invalid on restart and other instances cannot validate them. Configure a persisted key for production.");
            }
            // The active key carries the configured kid so a validator can match the token header
            // to this key.
            var rsaKey = new RsaSecurityKey(_activeRsa) { KeyId = _kid };
            _active = new SigningCredentials(rsaKey, SecurityAlgorithms.RsaSha256);
            _validationKeys.Add(rsaKey);

            // Optional previous public key for rolling rotation
            if (!string.IsNullOrWhiteSpace(_opts.Jwt.PreviousPublicKeyPath) && File.Exists(_opts.Jwt.PreviousPublicKeyPath))
            {
                // Only public material is needed here; this key is used for validation, never for
                // signing.
                _prevRsa = RSA.Create();
                _prevRsa.ImportFromPem(File.ReadAllText(_opts.Jwt.PreviousPublicKeyPath));
                // The "-prev" suffix keeps the previous key's kid distinct from the active one, so
                // tokens signed before rotation still resolve to a key.
                _validationKeys.Add(new RsaSecurityKey(_prevRsa) { KeyId = _kid + "-prev" });
            }
        }
        else
        {
            var key = _opts.Jwt.SymmetricKey;
            // The 32-byte minimum is counted on the UTF-8 encoding, so a 32-character string with
            // non-ASCII characters passes with fewer characters than bytes.
            if (string.IsNullOrWhiteSpace(key) || Encoding.UTF8.GetBytes(key).Length < 32)
            {
                // NOTE: an ephemeral key means tokens cannot survive a restart and cannot be
                // validated by other instances. Configure a strong persistent key for production.
                key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
                log?.LogWarning("Aegis JWT: Aegis:Jwt:SymmetricKey is missing or shorter than 32 bytes — using an EPHEMERAL per-process key. All issued tokens become invalid on restart and other instances cannot validate them. Configure a strong persistent key for production.");
            }
            // The key string's UTF-8 bytes are the key material, not its Base64-decoded bytes; the
            // generated fallback is likewise used as Base64 text, which is 88 bytes.
            var sym = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)) { KeyId = _kid };
            _active = new SigningCredentials(sym, SecurityAlgorithms.HmacSha256);
            _validationKeys.Add(sym);
        }
    }

    /// <summary>Returns (active, kid).</summary>
    public (SigningCredentials Credentials, string KeyId) GetActiveSigning() => (_active, _kid);
    /// <summary>
    /// The previous RSA key, when present, follows the active one here, so the active key is tried
    /// first.
    /// </summary>
    public IEnumerable<SecurityKey> GetValidationKeys() => _validationKeys;

    /// <summary>
    /// Both RSA instances are owned here and die with the provider, so keys handed out above must
    /// not be used after disposal.
    /// </summary>
    public void Dispose() { _activeRsa?.Dispose(); _prevRsa?.Dispose(); }
}
