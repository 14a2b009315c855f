namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Password hashing &amp; verification abstraction. Default implementation — Argon2id.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>
    /// The returned string is the encoded form later passed to Verify and NeedsRehash.
    /// </summary>
    string Hash(string password);
    /// <summary>
    /// Async variant — mirrors <see cref="VerifyAsync"/>. Synchronous providers get it free from the
    /// default below; <c>Argon2idPasswordHasher</c> overrides it to move the ~tens-of-ms hash off the thread
    /// pool so an interactive login doesn't starve it under concurrent logins.
    /// </summary>
    Task<string> HashAsync(string password, CancellationToken ct = default)
        => Task.FromResult(Hash(password));

    /// <summary>
    /// Verify is the one that must be implemented; VerifyAsync defaults to calling it on the
    /// current thread.
    /// </summary>
    bool Verify(string password, string encoded);

    /// <summary>True when <paramref name="encoded"/> was produced with a different algorithm or work factor than the current <c>Argon2idPasswordHasher</c>.</summary>
    bool NeedsRehash(string encoded);

    /// <summary>
    /// Async variant. Synchronous providers implement <see cref="Verify"/> and get this for free via
    /// the default below; <c>Argon2idPasswordHasher</c> overrides it to move the ~tens-of-ms hash work
    /// off the thread pool so an interactive login doesn't starve it under load.
    /// </summary>
    Task<bool> VerifyAsync(string password, string encoded, CancellationToken ct = default)
        => Task.FromResult(Verify(password, encoded));
}
