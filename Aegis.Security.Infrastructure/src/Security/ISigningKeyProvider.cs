using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>
/// Supplies the JWT signing key (and any rotated keys still considered valid for verification).
/// </summary>
public interface ISigningKeyProvider
{
    /// <summary>Active key used to sign newly issued tokens.</summary>
    (SigningCredentials Credentials, string KeyId) GetActiveSigning();

    /// <summary>
    /// All keys still considered valid for verification (typical: 1 active + N rotated).
    /// Lets tokens issued before a key rotation continue to verify until they expire.
    /// </summary>
    IEnumerable<SecurityKey> GetValidationKeys();
}
