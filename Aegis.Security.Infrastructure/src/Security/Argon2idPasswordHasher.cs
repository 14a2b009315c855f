using Aegis.Security.Core.Abstractions;
using Konscious.Security.Cryptography;
using System.Security.Cryptography;
using System.Text;

namespace Aegis.Security.Infrastructure.Security;

/// <summary>
/// Argon2id password hasher (RFC 9106 / Password Hashing Competition winner) with floors of
/// m=64 MiB, t=3, p=1. Verification is param-generic — the encoded <c>m</c>, <c>t</c> and
/// <c>p</c> are whatever was used at hash time, so hashes with weaker parameters still verify
/// and <see cref="NeedsRehash"/> flags them for migration.
/// Encoded form follows the standard
/// <c>$argon2id$v=19$m=&lt;KiB&gt;,t=&lt;N&gt;,p=&lt;N&gt;$&lt;saltB64&gt;$&lt;hashB64&gt;</c> so a hash written
/// with these policy parameters verifies correctly and stays comparable across processes.
/// </summary>
public sealed class Argon2idPasswordHasher : IPasswordHasher
{
    /// <summary>Memory cost in KiB (65536 KiB = 64 MiB).</summary>
    private const int MemoryKb = 65536;
    /// <summary>Time cost / number of passes over memory.</summary>
    private const int Iterations = 3;
    /// <summary>Degree of parallelism (lanes).</summary>
    private const int Parallelism = 1;
    /// <summary>Salt size in bytes.</summary>
    private const int SaltBytes = 16;
    /// <summary>Output hash size in bytes.</summary>
    private const int HashBytes = 32;
    /// <summary>Encoded-string prefix: algorithm.</summary>
    private const string Prefix = "$argon2id";

    // Bound concurrent Argon2id derivations: each one allocates the full memory cost, so
    // unbounded concurrency would exhaust memory under sustained load (a password-hash DoS
    // amplifier).
    private static readonly System.Threading.SemaphoreSlim Gate =
        new(Math.Clamp(Environment.ProcessorCount, 1, 4), Math.Clamp(Environment.ProcessorCount, 1, 4));

    public string Hash(string password)
    {
        // Salt generation is cheap and touches no shared state, so it happens outside the gate.
        byte[] salt = NewSalt(password);

        // Blocks until one of the shared slots is free; at most min(ProcessorCount, 4) derivations
        // run at once across every instance, since the gate is static.
        Gate.Wait();
        try { return Encode(password, salt); }
        finally { Gate.Release(); }
    }

    public async Task<string> HashAsync(string password, CancellationToken ct = default)
    {
        byte[] salt = NewSalt(password);

        // Cancellation is honoured only while waiting for a slot; once Encode starts, the
        // derivation runs to completion.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try { return Encode(password, salt); }
        finally { Gate.Release(); }
    }

    /// <summary>Generates the per-hash salt, validating the password first (fails before any work).</summary>
    private static byte[] NewSalt(string password)
    {
        // Null is rejected before the gate is taken, so a bad call never holds a derivation slot.
        if (password is null) throw new ArgumentNullException(nameof(password));

        return RandomNumberGenerator.GetBytes(SaltBytes);
    }

    /// <summary>Runs Argon2id over the password and returns the standard-prefixed encoded hash.</summary>
    private static string Encode(string password, byte[] salt)
    {
        using Argon2id argon = new(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            DegreeOfParallelism = Parallelism,
            MemorySize = MemoryKb,
            Iterations = Iterations
        };

        byte[] hash = argon.GetBytes(HashBytes);

        // Stores the parameters actually used, so verification works even after the constants
        // change. With the current constants the middle segment is "m=65536,t=3,p=1".
        return $"{Prefix}$v=19$m={MemoryKb},t={Iterations},p={Parallelism}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public bool Verify(string password, string encoded)
    {
        // A malformed or foreign-format hash returns false without taking the gate or doing any
        // derivation.
        if (!TryDecode(encoded, out var v)) return false;

        Gate.Wait();
        try { return Matches(password, v); }
        finally { Gate.Release(); }
    }

    public async Task<bool> VerifyAsync(string password, string encoded, CancellationToken ct = default)
    {
        if (!TryDecode(encoded, out var v)) return false;

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try { return Matches(password, v); }
        finally { Gate.Release(); }
    }

    /// <summary>Splits an encoded hash into salt, expected hash, and embedded parameters; false when malformed.</summary>
    private static bool TryDecode(string encoded, out StoredHash parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(encoded) || !encoded.StartsWith(Prefix, StringComparison.Ordinal)) return false;

        // RemoveEmptyEntries drops the empty segment before the leading '$', so parts[0] is
        // "argon2id", parts[1] the version, parts[2] the m/t/p spec, then salt and hash.
        string[] parts = encoded.Split('$', StringSplitOptions.RemoveEmptyEntries);
        // expect: argon2id, v=19, m=..,t=..,p=.., saltB64, hashB64
        if (parts.Length < 5) return false;

        // The version segment in parts[1] is never checked; only the m/t/p spec is parsed.
        if (!TryParseParams(parts[2], out int memory, out int iterations, out int parallelism)) return false;

        try
        {
            // Base64 errors in the salt or hash segments throw, and the catch below turns them
            // into a malformed result.
            parsed = new StoredHash(FromB64(parts[3]), FromB64(parts[4]), memory, iterations, parallelism);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Decodes base64 with or without trailing padding.</summary>
    private static byte[] FromB64(string s) =>
        Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    /// <summary>Recomputes Argon2id with the stored parameters and compares in constant time.</summary>
    private static bool Matches(string password, StoredHash stored)
    {
        using Argon2id argon = new(Encoding.UTF8.GetBytes(password))
        {
            Salt = stored.Salt,
            DegreeOfParallelism = stored.Parallelism,
            MemorySize = stored.Memory,
            Iterations = stored.Iterations
        };

        // The output length comes from the stored hash, not from HashBytes, so hashes of another
        // length still compare correctly.
        byte[] computed = argon.GetBytes(stored.Expected.Length);
        // Compares in constant time, so the time taken does not show how many leading bytes
        // matched.
        return CryptographicOperations.FixedTimeEquals(computed, stored.Expected);
    }

    // Any parameter below the constants above triggers a re-hash.
    public bool NeedsRehash(string encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded) || !encoded.StartsWith(Prefix, StringComparison.Ordinal))
            return true; // unknown / legacy format
        var parts = encoded.Split('$', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 5) return true;
        if (!TryParseParams(parts[2], out int memory, out int iterations, out int parallelism)) return true;
        // Only values below the current floors count as weak; higher values are left as they are.
        // For example, m=19456 gives true, while m=131072,t=3,p=1 gives false.
        return memory < MemoryKb || iterations < Iterations || parallelism < Parallelism;
    }

    /// <summary>Parses the m/t/p parameter segment into its integer values; false when any is missing or invalid.</summary>
    private static bool TryParseParams(string spec, out int m, out int t, out int p)
    {
        m = t = p = 0;
        foreach (var kv in spec.Split(','))
        {
            var i = kv.IndexOf('=');
            // Segments without '=' are skipped rather than rejected.
            if (i < 0) continue;
            // A zero, negative or non-numeric value rejects the whole spec.
            if (!int.TryParse(kv[(i + 1)..], out var value) || value <= 0) return false;
            // Unknown keys are ignored; a repeated key keeps its last value.
            switch (kv[..i])
            {
                case "m": m = value; break;
                case "t": t = value; break;
                case "p": p = value; break;
            }
        }
        // Every one of m, t and p must be present; a missing one is still zero, so the spec is
        // rejected.
        return m > 0 && t > 0 && p > 0;
    }

    /// <summary>The parsed pieces of a stored Argon2id hash: salt, expected output, and embedded parameters.</summary>
    private readonly record struct StoredHash(byte[] Salt, byte[] Expected, int Memory, int Iterations, int Parallelism);
}
