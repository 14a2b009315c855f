using Aegis.Security.Infrastructure.Security;

namespace BusinessPlatform.Tests.Aegis;

public class PasswordHasherTests
{
    [Fact]
    public void Argon2id_hash_verifies_its_own_password_only()
    {
        var hasher = new Argon2idPasswordHasher();
        var encoded = hasher.Hash("correct horse battery staple");

        Assert.StartsWith("$argon2id$", encoded);
        Assert.True(hasher.Verify("correct horse battery staple", encoded));
        Assert.False(hasher.Verify("correct horse battery stapler", encoded));
        // A hash made just now already meets the current cost settings, so it must not ask for a
        // rehash.
        Assert.False(hasher.NeedsRehash(encoded));
    }
}
