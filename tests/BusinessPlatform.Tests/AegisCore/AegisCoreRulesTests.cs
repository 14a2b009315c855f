using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Models;

namespace BusinessPlatform.Tests.AegisCore;

public class AegisCoreRulesTests
{
    [Fact]
    public void Permission_bitmap_survives_the_token_round_trip()
    {
        var index = Enumerable.Range(0, 10).ToDictionary(i => $"Perm.{i}", i => i);
        // "Not.Indexed" has no bit in the index, so it is dropped and the count is 2.
        var issued = new PermissionSet(index, new[] { "Perm.0", "Perm.9", "Not.Indexed" });

        var read = new PermissionSet(index, issued.ToBytes());

        Assert.Equal(2, read.Count);
        Assert.True(read.Has("Perm.9"));
        Assert.False(read.Has("Perm.1"));
        Assert.False(read.Has("Not.Indexed"));
        Assert.True(read.HasAll("Perm.0", "Perm.9"));
        Assert.False(read.HasAll("Perm.0", "Perm.1"));
        Assert.True(read.HasAny("Perm.1", "Perm.9"));
        Assert.Equal(new[] { "Perm.0", "Perm.9" }, read.ToList().OrderBy(s => s));
    }

    [Fact]
    public void Releasing_identifiers_tombstones_them_once_and_fits_the_columns()
    {
        // A 300-character name shows the tombstone being cut to the 256-character column.
        var user = new AegisUser { Id = Guid.NewGuid(), UserName = new string('a', 300), Email = "alice@example.com" };
        user.NormalizedUserName = user.UserName.ToUpperInvariant();
        Assert.False(user.IdentifiersReleased);

        user.ReleaseIdentifiers();
        var (name, email) = (user.UserName, user.Email);
        user.ReleaseIdentifiers();

        Assert.True(user.IdentifiersReleased);
        Assert.Equal(256, user.UserName.Length);
        Assert.StartsWith($"deleted+{user.Id:N}+", user.UserName);
        // Example of the email tombstone: "deleted+" + the id without hyphens + "+" + the old
        // email.
        Assert.Equal($"deleted+{user.Id:N}+alice@example.com", email);
        Assert.Equal(user.UserName.ToUpperInvariant(), user.NormalizedUserName);
        Assert.Equal((name, email), (user.UserName, user.Email));
    }

    [Theory]
    [InlineData(false, 5, true)]
    [InlineData(true, 5, false)]
    [InlineData(false, -5, false)]
    public void Refresh_token_is_active_only_unrevoked_and_unexpired(bool revoked, int expiresInMinutes, bool active)
    {
        var token = new RefreshToken
        {
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(expiresInMinutes),
            RevokedAt = revoked ? DateTimeOffset.UtcNow : null,
        };
        Assert.Equal(active, token.IsActive);
    }
}
