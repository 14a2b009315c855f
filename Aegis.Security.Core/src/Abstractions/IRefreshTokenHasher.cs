namespace Aegis.Security.Core.Abstractions;

/// Consumer-pluggable hasher for refresh tokens stored at rest.
public interface IRefreshTokenHasher
{
    /// <summary>
    /// The same token must always produce the same hash, because stored tokens are found again by
    /// their hash.
    /// </summary>
    string Hash(string token);
}
