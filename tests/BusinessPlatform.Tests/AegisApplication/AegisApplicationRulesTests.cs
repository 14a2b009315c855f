/*
 * Runs the application-layer login, MFA, policy-creation and validation handlers against fakes to
 * pin down their sign-in and input rules. The constructor wires every fake to one in-memory user,
 * a list that collects each recorded login attempt and a dictionary that backs the cache, so the
 * handlers read and change shared state. xUnit builds a fresh instance for each test, so lockout
 * counters, statuses and secrets set on the user never carry from one test to the next. Handlers
 * are rebuilt for each call through small factory methods but share these fakes, so state
 * accumulates across calls within a test.
 */
using Aegis.Security.Application.Auth;
using Aegis.Security.Application.Behaviors;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Application.Policies;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Models;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Tests.AegisApplication;

public class AegisApplicationRulesTests
{
    /// <summary>
    /// Three failures trigger a ten-minute lockout with exponential backoff, which gives the 10 and
    /// then 20 minutes checked in the lockout test.
    /// </summary>
    private static readonly IOptions<AegisOptions> Opts = Options.Create(new AegisOptions
    {
        Lockout = { MaxFailures = 3, LockoutMinutes = 10, UseExponentialBackoff = true },
    });

    /// <summary>
    /// The stored hash is "#" followed by the password, matching the hasher fake below, so "right"
    /// is this user's correct password.
    /// </summary>
    private readonly AegisUser _user = new()
    {
        Id = Guid.NewGuid(), UserName = "alice", NormalizedUserName = "ALICE", Email = "alice@example.com",
        NormalizedEmail = "ALICE@EXAMPLE.COM", PasswordHash = "#right", SecurityStamp = "s1", Status = UserStatus.Active,
    };
    /// <summary>
    /// Every attempt the login handler records lands here in order, so its failure reasons can be
    /// compared as a sequence.
    /// </summary>
    private readonly List<LoginAttempt> _attempts = new();
    /// <summary>
    /// Holds whatever the handlers write through the cache fake, so a later call in the same test
    /// reads back what an earlier one stored.
    /// </summary>
    private readonly Dictionary<string, object?> _cacheStore = new();
    private readonly Fake<IAegisRepo> _repo = Fake<IAegisRepo>.New();
    private readonly Fake<IPasswordHasher> _hasher = Fake<IPasswordHasher>.New();
    private readonly Fake<ITokenService> _tokens = Fake<ITokenService>.New();
    private readonly Fake<IAegisUserContext> _ctx = Fake<IAegisUserContext>.New();
    private readonly Fake<IPermissionEvaluator> _eval = Fake<IPermissionEvaluator>.New();
    private readonly Fake<IAegisCache> _cache = Fake<IAegisCache>.New();
    private readonly Fake<IOtpService> _otp = Fake<IOtpService>.New();
    private readonly Fake<IDomainEventDispatcher> _events = Fake<IDomainEventDispatcher>.New();

    public AegisApplicationRulesTests()
    {
        // Only the exact normalized name matches; any other name returns null, which is how the
        // unknown-user case is produced.
        _repo.On["GetUserByNormalizedNameAsync"] = a => (string)a[0]! == _user.NormalizedUserName ? _user : null;
        _repo.On["GetUserAsync"] = a => (Guid)a[0]! == _user.Id ? _user : null;
        _repo.On["AddAttemptAsync"] = a => { _attempts.Add((LoginAttempt)a[0]!); return null; };
        // Arguments are (password, hash): verification succeeds only when the hash equals "#" plus
        // the password. Both sync and async names are registered so either call path works.
        _hasher.On["Verify"] = _hasher.On["VerifyAsync"] = a => (string?)a[1] == "#" + a[0];
        _hasher.On["Hash"] = _hasher.On["HashAsync"] = a => "#" + a[0];
        _cache.On["GetAsync"] = a => _cacheStore.GetValueOrDefault((string)a[0]!);
        _cache.On["SetAsync"] = a => { _cacheStore[(string)a[0]!] = a[1]; return null; };
        // Every issued pair has the access token "access", which the success assertions look for.
        _tokens.On["IssueAsync"] = _ => new TokenPair("access", "refresh", TimeSpan.FromMinutes(15), DateTimeOffset.UtcNow.AddDays(1));
        _ctx.On["get_UserId"] = _ => _user.Id;
        _ctx.On["get_Current"] = _ => new AegisUserContext(_user.Id, null, null, null, "10.0.0.1", "tests");
    }

    /// <summary>
    /// A new handler per call, but the same fakes and user, so failures and lockouts build up
    /// across successive logins.
    /// </summary>
    private LoginHandler Login() => new(_repo.Object, _hasher.Object, _tokens.Object, new SystemAegisClock(),
        _ctx.Object, _eval.Object, _cache.Object, Opts);

    private VerifyMfaHandler VerifyMfa() => new(_repo.Object, _otp.Object, _ctx.Object, _eval.Object, _tokens.Object, new SystemAegisClock());

    /// <summary>
    /// Requires an AegisAuthException and returns its Code, so tests compare refusal codes as plain
    /// strings.
    /// </summary>
    private static async Task<string> Refused(Func<Task> run) => (await Assert.ThrowsAsync<AegisAuthException>(run)).Code;

    private Task<string> FailedLogin(string password, string user = "alice") =>
        Refused(() => Login().Handle(new LoginCommand(user, password), default));

    /// <summary>
    /// The lockout end was set moments earlier, so the time left falls between minutes-1 and
    /// minutes; for 10 that is 9 to 10 minutes. A null LockoutEnd throws here.
    /// </summary>
    private void AssertLockedFor(int minutes) =>
        Assert.InRange(_user.LockoutEnd!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(minutes - 1), TimeSpan.FromMinutes(minutes));

    /// <summary>
    /// An unknown name with the right password gets the same code as a wrong password, recorded as
    /// "Unknown user". The third wrong password reaches MaxFailures and locks for 10 minutes. Once
    /// locked, even the right password is refused with "locked_out". After that lapses, a single
    /// wrong password locks again for 20, so the count is not reset when a lockout ends. A later
    /// success with the upper-case name clears both the count and the lockout and is logged with a
    /// null reason.
    /// </summary>
    [Fact]
    public async Task Failed_sign_ins_lock_the_account_for_longer_each_time_and_a_success_resets_it()
    {
        Assert.Equal("invalid_credentials", await FailedLogin("right", user: "bob"));
        Assert.Equal("invalid_credentials", await FailedLogin("wrong"));
        Assert.Equal("invalid_credentials", await FailedLogin("wrong"));
        Assert.Null(_user.LockoutEnd);
        Assert.Equal("invalid_credentials", await FailedLogin("wrong"));
        AssertLockedFor(10);
        Assert.Equal("locked_out", await FailedLogin("right"));

        _user.LockoutEnd = DateTimeOffset.UtcNow.AddSeconds(-1);
        Assert.Equal("invalid_credentials", await FailedLogin("wrong"));
        AssertLockedFor(20);

        _user.LockoutEnd = DateTimeOffset.UtcNow.AddSeconds(-1);
        var result = await Login().Handle(new LoginCommand("ALICE", "right"), default);

        Assert.False(result.MfaRequired);
        Assert.Equal("access", result.Tokens!.AccessToken);
        Assert.Equal(0, _user.AccessFailedCount);
        Assert.Null(_user.LockoutEnd);
        Assert.Equal(new[] { "Unknown user", "Bad password", "Bad password", "Bad password", "Locked out", "Bad password", null },
            _attempts.Select(a => a.FailureReason));
    }

    /// <summary>
    /// A wrong password on a suspended account gives the generic code, so the status is revealed
    /// only after the password checks out.
    /// </summary>
    [Fact]
    public async Task An_inactive_account_is_named_only_to_someone_holding_its_password()
    {
        _user.Status = UserStatus.Suspended;
        Assert.Equal("invalid_credentials", await FailedLogin("wrong"));
        Assert.Equal("account_inactive", await FailedLogin("right"));
    }

    [Fact]
    public async Task Mfa_sign_in_needs_the_second_factor_and_a_recovery_code_works_once()
    {
        // Only "123456" passes as a code (the second argument), and setup hands out exactly two
        // recovery codes.
        _otp.On["GenerateSecret"] = _ => "SECRET";
        _otp.On["GenerateRecoveryCodes"] = _ => new[] { "code-one-1", "code-two-2" };
        _otp.On["ValidateCode"] = a => (string)a[1]! == "123456";
        await new SetupMfaHandler(_repo.Object, _otp.Object, _ctx.Object, Opts).Handle(new SetupMfaCommand(), default);
        // Setup alone stores a secret but does not switch MFA on, so login still issues tokens
        // straight away.
        Assert.False((await Login().Handle(new LoginCommand("alice", "right"), default)).MfaRequired);
        await new EnableMfaHandler(_repo.Object, _otp.Object, _ctx.Object, _events.Object).Handle(new EnableMfaCommand("123456"), default);
        // While enabled, setup cannot swap the live secret without a code.
        Assert.Equal("mfa_already_enabled", await Refused(() =>
            new SetupMfaHandler(_repo.Object, _otp.Object, _ctx.Object, Opts).Handle(new SetupMfaCommand(), default)));
        // The refused setup left the secret from the first setup in place.
        Assert.Equal("SECRET", _user.TwoFactorSecret);

        // With MFA enabled, a correct password yields a challenge token and no tokens until the
        // second factor is verified.
        var challenge = await Login().Handle(new LoginCommand("alice", "right"), default);
        Assert.True(challenge.MfaRequired);
        Assert.Null(challenge.Tokens);
        var token = challenge.MfaChallenge!.MfaToken;

        Assert.Equal("invalid_code", await Refused(() => VerifyMfa().Handle(new VerifyMfaCommand(token, "000000"), default)));
        // A recovery code is accepted in place of a TOTP code, and the retry below shows it is
        // used up after one success.
        Assert.Equal("access", (await VerifyMfa().Handle(new VerifyMfaCommand(token, "code-one-1"), default)).Tokens!.AccessToken);
        Assert.Equal("invalid_code", await Refused(() => VerifyMfa().Handle(new VerifyMfaCommand(token, "code-one-1"), default)));

        // Changing the security stamp invalidates the pending challenge, so even the unused second
        // recovery code is refused as "stale_token".
        _user.SecurityStamp = "changed";
        Assert.Equal("stale_token", await Refused(() => VerifyMfa().Handle(new VerifyMfaCommand(token, "code-two-2"), default)));
    }

    [Fact]
    public async Task Creating_a_policy_orders_its_rules_and_refuses_a_rule_without_a_value()
    {
        // Captures the policy the handler passes to AddPolicyAsync, so the stored rule orders can
        // be checked.
        AegisPolicy? saved = null;
        _repo.On["AddPolicyAsync"] = a => saved = (AegisPolicy)a[0]!;
        var handler = new CreatePolicyHandler(_repo.Object, _events.Object);
        static PolicyRuleInput Rule(string value, int order) => new("ip_cidr", "in", "", value, order);

        var dto = await handler.Handle(new CreatePolicyCommand("office", "Office", null, "deny", "all", 0, true,
            [Rule("10.0.0.0/8", 7), Rule("192.168.0.0/16", 0), Rule("172.16.0.0/12", 0)]), default);

        // A nonzero order is kept and a zero order becomes the rule's input position: 7 stays, the
        // rules at positions 1 and 2 become 1 and 2.
        Assert.Equal(new[] { 7, 1, 2 }, saved!.Rules.Select(r => r.Order));
        // The returned rules are sorted by order: 1, 2, then 7.
        Assert.Equal(new[] { "192.168.0.0/16", "172.16.0.0/12", "10.0.0.0/8" }, dto.Rules.Select(r => r.ExpectedValue));

        saved = null;
        // A rule whose value is only whitespace makes the whole command fail with a conflict, and
        // nothing is stored.
        await Assert.ThrowsAsync<AegisConflictException>(() => handler.Handle(new CreatePolicyCommand("lan", "LAN", null, "allow", "any", 0, true,
            [Rule("10.0.0.0/8", 0), Rule(" ", 1)]), default));
        Assert.Null(saved);
    }

    /// <summary>
    /// Each failing case expects exactly one error key: markup characters in the name, or a
    /// password that is too short or lacks an upper-case letter, a digit or a symbol.
    /// </summary>
    [Theory]
    [InlineData("alice", "Str0ng!Passw", null)]
    [InlineData("al<i>ce", "Str0ng!Passw", "UserName")]
    [InlineData("alice", "Sh0rt!", "Password")]
    [InlineData("alice", "str0ng!passw", "Password")]
    [InlineData("alice", "Strong!Passw", "Password")]
    [InlineData("alice", "Str0ngPassw1", "Password")]
    public async Task Registration_rules_stop_the_request_before_its_handler(string userName, string password, string? failing)
    {
        // The behavior runs its validators before the next delegate; reached records whether the
        // handler delegate was ever invoked.
        var behavior = new ValidationBehavior<RegisterUserCommand, UserDto>([new RegisterUserCommandValidator(Opts)]);
        var reached = false;
        var run = () => behavior.Handle(new RegisterUserCommand(userName, "alice@example.com", password),
            _ => { reached = true; return Task.FromResult<UserDto>(null!); }, default);

        if (failing is null) { await run(); Assert.True(reached); return; }
        var ex = await Assert.ThrowsAsync<AegisValidationException>(run);
        Assert.Equal(new[] { failing }, ex.Errors.Keys);
        Assert.False(reached);
    }

    [Theory]
    [InlineData("Str0ng!Passw", true)]
    [InlineData("str0ng!passw", false)]
    [InlineData("Strong!Passw", false)]
    [InlineData("Str0ngPassw1", false)]
    public async Task A_password_reset_takes_the_same_password_rules_as_registration(string password, bool accepted)
    {
        // The same weak passwords fail here too, reported under NewPassword rather than Password.
        var behavior = new ValidationBehavior<ResetPasswordCommand, MediatR.Unit>([new ResetPasswordCommandValidator(Opts)]);
        var run = () => behavior.Handle(new ResetPasswordCommand("token", password), _ => Task.FromResult(MediatR.Unit.Value), default);

        if (accepted) await run();
        else Assert.Equal(new[] { "NewPassword" }, (await Assert.ThrowsAsync<AegisValidationException>(run)).Errors.Keys);
    }
}
