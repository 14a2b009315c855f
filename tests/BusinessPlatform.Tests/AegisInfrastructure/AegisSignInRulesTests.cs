/*
 * Exercises infrastructure security pieces directly: the PBKDF2 and Argon2id hashers, TOTP checks,
 * JWT issuance validated with the bearer options that AddAegisSecurity registers, refresh-token
 * reuse handling, and route policy evaluation. Repositories, permission evaluators and caches are
 * replaced by the same Fake helper the application tests use, each test configuring only the
 * members its path calls.
 */
using System.Security.Claims;
using Aegis.Security.AspNetCore.Bootstrap;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Models;
using Aegis.Security.Core.Options;
using Aegis.Security.Infrastructure.Authorization;
using Aegis.Security.Infrastructure.Security;
using BusinessPlatform.Tests.AegisApplication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;

namespace BusinessPlatform.Tests.AegisInfrastructure;

public class AegisSignInRulesTests
{
    /// <summary>
    /// A legacy PBKDF2 hash verifies only its exact password, with case mattering. The Argon2id
    /// hasher neither verifies it nor accepts it as current, so NeedsRehash flags it for upgrading.
    /// </summary>
    [Fact]
    public void Pbkdf2_legacy_hash_verifies_its_password_and_is_flagged_for_an_argon2id_rehash()
    {
        var legacy = new Pbkdf2PasswordHasher().Hash("old secret");

        Assert.True(new Pbkdf2PasswordHasher().Verify("old secret", legacy));
        Assert.False(new Pbkdf2PasswordHasher().Verify("old secreT", legacy));
        Assert.False(new Argon2idPasswordHasher().Verify("old secret", legacy));
        Assert.True(new Argon2idPasswordHasher().NeedsRehash(legacy));
    }

    /// <summary>
    /// Both strings share every field except memory and iteration cost, so only those decide: 19456
    /// KiB with 2 passes is flagged, 131072 KiB with 3 passes is not.
    /// </summary>
    [Theory]
    [InlineData("m=19456,t=2,p=1", true)]
    [InlineData("m=131072,t=3,p=1", false)]
    public void Argon2id_asks_for_a_rehash_only_below_its_cost_floors(string spec, bool rehash) =>
        Assert.Equal(rehash, new Argon2idPasswordHasher().NeedsRehash($"$argon2id$v=19${spec}$c2FsdHNhbHRzYWx0c2FsdA==$aGFzaA=="));

    [Fact]
    public void Totp_accepts_the_current_code_of_its_secret_only()
    {
        var totp = new TotpService();
        var secret = totp.GenerateSecret();
        // An OtpNet generator built from the same Base32 secret produces the codes an
        // authenticator app would show.
        var app = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret));

        Assert.True(totp.ValidateCode(secret, app.ComputeTotp()));
        // A code from ten minutes earlier is refused, so the accepted window is narrower than
        // that.
        Assert.False(totp.ValidateCode(secret, app.ComputeTotp(DateTime.UtcNow.AddMinutes(-10))));
        Assert.False(totp.ValidateCode(totp.GenerateSecret(), app.ComputeTotp()));
        Assert.False(totp.ValidateCode(secret, "12ab56"));
    }

    [Fact]
    public async Task Issued_access_token_passes_the_bearer_checks_and_carries_live_roles_and_permissions()
    {
        // A symmetric signing key and the Bitmap permission encoding, so permissions travel as a
        // bit string in one claim.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Aegis:Jwt:SymmetricKey"] = "tests-signing-key-0123456789abcdef0123",
            ["Aegis:Jwt:PermissionEncoding"] = "Bitmap",
        }).Build();
        var services = new ServiceCollection().AddLogging();
        services.AddAegisSecurity(config);
        using var sp = services.BuildServiceProvider();

        // Maps each permission name to its bit position; the same map is needed later to decode
        // the claim.
        var index = new Dictionary<string, int> { ["Aegis.User.List"] = 0, ["Aegis.User.Create"] = 1 };
        var stored = new List<RefreshToken>();
        var repo = Fake<IAegisRepo>.New();
        repo.On["AddRefreshTokenAsync"] = a => { stored.Add((RefreshToken)a[0]!); return null; };
        var perms = Fake<IPermissionEvaluator>.New();
        perms.On["GetEffectiveAsync"] = _ => new PermissionSet(index, ["Aegis.User.List"]);
        // The second role expired a minute ago, so only the first one may appear among the token's
        // role claims.
        var user = new AegisUser
        {
            Id = Guid.NewGuid(), UserName = "alice", Email = "alice@example.com", SecurityStamp = "s1",
            UserRoles =
            {
                new UserRole { Role = new AegisRole { Name = "Clerk" } },
                new UserRole { Role = new AegisRole { Name = "Lapsed" }, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) },
            },
        };
        // A local factory, so the same service can be rebuilt with another key provider for the
        // forged-token check.
        JwtTokenService Tokens(ISigningKeyProvider keys) => new(sp.GetRequiredService<IOptions<AegisOptions>>(), keys,
            repo.Object, perms.Object, new SystemAegisClock());

        var pair = await Tokens(sp.GetRequiredService<ISigningKeyProvider>()).IssueAsync(user, null, "10.0.0.1", "tests");
        var bearer = sp.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get(JwtBearerDefaults.AuthenticationScheme);
        // Validates with the exact parameters the API's bearer scheme uses, so this passes only if
        // issuance and the API agree on issuer, audience and key.
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(pair.AccessToken, bearer.TokenValidationParameters);

        Assert.True(result.IsValid, result.Exception?.Message);
        Assert.Equal(user.Id.ToString(), result.ClaimsIdentity.FindFirst("sub")?.Value);
        Assert.Equal(["Clerk"], result.ClaimsIdentity.FindAll("role").Select(c => c.Value));
        // The perm claim is Base64 bits read with the same index: bit 0 (List) is set and bit 1
        // (Create) is clear.
        var granted = new PermissionSet(index, Convert.FromBase64String(result.ClaimsIdentity.FindFirst("perm")!.Value));
        Assert.True(granted.Has("Aegis.User.List"));
        Assert.False(granted.Has("Aegis.User.Create"));
        // Only the hash of the refresh token is stored, tied to the access token's id.
        Assert.Equal(JwtTokenService.HashToken(pair.RefreshToken), stored.Single().TokenHash);
        Assert.Equal(result.ClaimsIdentity.FindFirst("jti")?.Value, stored.Single().JwtId);

        // Same issuer, audience and kid, but another key: refused.
        using var otherKeys = new SigningKeyProvider(Options.Create(new AegisOptions()));
        var forged = await Tokens(otherKeys).IssueAsync(user, null, null, null);
        Assert.False((await new JsonWebTokenHandler().ValidateTokenAsync(forged.AccessToken, bearer.TokenValidationParameters)).IsValid);
    }

    [Fact]
    public async Task A_refresh_racing_a_rotation_whose_child_is_not_yet_recorded_is_refused_without_ending_the_session()
    {
        // The first tab has just rotated the token but not yet recorded its replacement.
        var rotated = new RefreshToken
        {
            Id = Guid.NewGuid(), UserId = Guid.NewGuid(), TokenHash = JwtTokenService.HashToken("raw"), JwtId = "j1",
            FamilyId = Guid.NewGuid(), ExpiresAt = DateTimeOffset.UtcNow.AddDays(1),
            RevokedAt = DateTimeOffset.UtcNow.AddSeconds(-1), RevokedReason = "Rotated",
        };
        var familyRevoked = false;
        var repo = Fake<IAegisRepo>.New();
        repo.On["GetRefreshTokenAsync"] = _ => rotated;
        // Either kind of mass revocation flips the flag, so the test catches whichever one the
        // service might call.
        repo.On["RevokeTokenFamilyAsync"] = repo.On["RevokeAllForUserAsync"] = _ => { familyRevoked = true; return null; };
        var tokens = new JwtTokenService(Options.Create(new AegisOptions()), Fake<ISigningKeyProvider>.New().Object,
            repo.Object, Fake<IPermissionEvaluator>.New().Object, new SystemAegisClock());

        // The refresh is refused with "invalid_refresh", and the flag stays false, so the
        // session's other tokens survive.
        var refused = await Assert.ThrowsAsync<AegisAuthException>(() => tokens.RefreshAsync("raw", null, null));

        Assert.Equal("invalid_refresh", refused.Code);
        Assert.False(familyRevoked);
    }

    /// <summary>Rules are "type operator attribute value", joined by '|'; null = no policy on the route.</summary>
    [Theory]
    [InlineData(null, null, null, PolicyDecision.Allow)]
    [InlineData("deny", "all", "claim eq dept sales", PolicyDecision.Deny)]
    [InlineData("deny", "all", "claim eq dept hr", PolicyDecision.Allow)]
    [InlineData("allow", "all", "ip_cidr eq - 10.0.0.0/8|time_window eq - 09:00-17:00;UTC", PolicyDecision.Allow)]
    [InlineData("allow", "all", "ip_cidr eq - 10.0.0.0/8|time_window eq - 22:00-06:00;UTC", PolicyDecision.Deny)]
    [InlineData("allow", "any", "ip_cidr eq - 192.168.0.0/16|claim in dept hr,sales", PolicyDecision.Allow)]
    [InlineData("allow", "all", "ip_cidr neq - 10.1.0.0/16|day_of_week eq - sat,sun", PolicyDecision.Deny)]
    [InlineData("allow", "any", "geo eq - bd", PolicyDecision.Deny)]
    public async Task Route_policies_decide_by_effect_combinator_and_rules(string? effect, string? combinator, string? rules, PolicyDecision expected)
    {
        var routeId = Guid.NewGuid();
        var attached = new Dictionary<Guid, IReadOnlyList<AegisPolicy>>();
        // With no rules, no policy is attached to the route, and the result is Allow.
        if (rules is not null)
        {
            var policy = new AegisPolicy { Id = Guid.NewGuid(), Name = "p", DisplayName = "p", Effect = effect!, Combinator = combinator! };
            // Split(' ', 4) keeps any further spaces inside the value, and a rule's position in
            // the string becomes its Order. The "-" attribute is taken literally.
            foreach (var (rule, order) in rules.Split('|').Select((r, i) => (r.Split(' ', 4), i)))
                policy.Rules.Add(new AegisPolicyRule { RuleType = rule[0], Operator = rule[1], Attribute = rule[2], ExpectedValue = rule[3], Order = order });
            attached[routeId] = [policy];
        }
        var repo = Fake<IAegisRepo>.New();
        repo.On["GetRoutePoliciesAsync"] = _ => attached;
        repo.On["GetMenuPoliciesAsync"] = repo.On["GetRolePoliciesAsync"] = _ => new Dictionary<Guid, IReadOnlyList<AegisPolicy>>();
        var evaluator = new PolicyEvaluator(repo.Object, Fake<IAegisCache>.New().Object, NullLogger<PolicyEvaluator>.Instance);
        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim("dept", "sales")], "test"));
        // Wednesday 2026-01-07, 12:00 UTC: a weekday wherever the machine clock is.
        var ctx = new AegisPolicyContext(user, "10.2.3.4", new DateTimeOffset(2026, 1, 7, 12, 0, 0, TimeSpan.Zero));

        var result = await evaluator.EvaluateRoutePoliciesAsync(routeId, ctx);

        Assert.Equal(expected, result.Decision);
    }
}
