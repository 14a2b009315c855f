using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop.Cloud;
using BusinessPlatform.Domain.Desktop;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Desktop.Licensing;

/// <summary>
/// The app's licence, and the only thing that decides whether it starts.
///
/// What is saved locally is the licence PROOF — a token signed by the
/// licensing server and checkable with the public key alone.
///
/// A saved token outranks the server. Losing the internet degrades nothing.
/// The server can say only one new thing: "this licence is blocked, stop".
/// </summary>
public sealed class DesktopLicenseManager
{
    private const bool DefaultAllowConfigKeyFallback = false;

    /// <summary>
    /// The licence-state file is protected so it cannot be reshaped by hand.
    /// Older installs have a plain file; a plaintext file is still accepted,
    /// and the first save after upgrading encrypts it.
    /// </summary>
    private const string StateProtectorPurpose = "Cytanex.Desktop.LicenseState.v1";

    private const string ProtectedPrefix = "BSNY1:";

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading for both the state file and
    /// the order file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// 36 hours rather than 24: it admits the east-to-west trip where the new
    /// date has effectively arrived before the old one has ended.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(36);

    private readonly DesktopOptions _options;
    private readonly DeviceIdentity _device;
    private readonly CloudClient _cloud;
    private readonly ILogger<DesktopLicenseManager> _log;
    private readonly ECDsa? _publicKey;
    private readonly IDataProtector? _protector;
    private readonly LicenseClockMirror _mirror;
    private readonly TimeProvider _clock;

    /// <summary>
    /// This is volatile so that Current, Token and Tick, which run outside the gate, see the
    /// snapshot most recently published.
    /// </summary>
    private volatile LicenseSnapshot _current;

    /// <summary>
    /// ReadState sets this as a side effect and Remember reads it straight after its own ReadState
    /// call. Any read made in between changes what Remember sees.
    /// </summary>
    private volatile bool _stateWasPlain;

    public event Action<LicenseSnapshot>? Changed;

    private readonly SemaphoreSlim _gate = new(1, 1);

    public DesktopLicenseManager(
        IOptions<DesktopOptions> options,
        DeviceIdentity device,
        CloudClient cloud,
        ILogger<DesktopLicenseManager> log,
        IDataProtectionProvider? protection = null,
        Npgsql.NpgsqlDataSource? dataSource = null,
        bool? allowConfigKeyFallback = null,
        TimeProvider? clock = null)
    {
        _options = options.Value;
        _device = device;
        _cloud = cloud;
        _log = log;
        _protector = protection?.CreateProtector(StateProtectorPurpose);
        _mirror = new LicenseClockMirror(dataSource, log);
        _clock = clock ?? TimeProvider.System;

        // THE KEY COMES FROM THE BUILD OR NOT AT ALL — NEVER FROM THE USER'S
        // FOLDER. configuration is a plain text file next to the app the
        // business owns; letting it replace the key an installer shipped made
        // this gate peellable with a notepad edit and a different keypair.
        // A build without the embedded key is broken and must not run dressed
        // up as open.
        var pem = EmbeddedPublicKey();
        // Configuration is consulted only when the embedded resource is missing or blank.
        if (string.IsNullOrWhiteSpace(pem) && !string.IsNullOrWhiteSpace(_options.LicensePublicKeyPem))
        {
            // Only a deliberate, non-shipping build says otherwise; the default is off.
            if (allowConfigKeyFallback == true) pem = _options.LicensePublicKeyPem;
            else log.LogError(
                "This build has no embedded licence public key and will not take one from configuration. "
                + "Licensing stays closed until a correctly built release is installed.");
        }

        if (!string.IsNullOrWhiteSpace(pem))
        {
            try
            {
                var key = ECDsa.Create();
                // Literal "\n" sequences are turned into newlines so that a PEM written on a
                // single line still imports.
                key.ImportFromPem(pem.Replace("\\n", "\n").AsSpan());
                _publicKey = key;
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException)
            {
                // The key stays null, and every token then evaluates as Invalid.
                log.LogError("Desktop:LicensePublicKeyPem is not a valid EC public key.");
            }
        }

        // Loading here means Current is never null once the manager has been constructed.
        _current = Load();
    }

    public LicenseSnapshot Current => _current;

    /// <summary>
    /// The public key is compiled in as a resource, so an installer that only
    /// swapped files next to the .exe has no way to change it.
    /// </summary>
    private static string? EmbeddedPublicKey()
    {
        using var stream = typeof(DesktopLicenseManager).Assembly
            .GetManifestResourceStream("Cytanex.LicensePublicKey.pem");
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The user's name for this computer — set at activation. Without one,
    /// the configured device name is used.
    /// </summary>
    public string DeviceName
    {
        get
        {
            var name = ReadState().DeviceName;
            // A null or empty stored name falls back to the configured name.
            return string.IsNullOrEmpty(name) ? _options.DeviceName : name;
        }
    }

    public DeviceIdentity Device => _device;

    private string TokenPath => Path.Combine(_options.LicenseDirectory, "license.jwt");
    private string StatePath => Path.Combine(_options.LicenseDirectory, "license-state.json");

    /// <summary>
    /// A placed order's claim secret, persisted the instant the cloud answers.
    /// Without it the order could not be collected.
    /// </summary>
    private string OrderPath => Path.Combine(_options.LicenseDirectory, "order.json");

    /// <summary>
    /// A verified licence is the whole reason to start. Everything else here
    /// only ever subtracts from what a valid token says.
    /// </summary>
    private LicenseSnapshot Load()
    {
        var state = ReadState();
        if (!File.Exists(TokenPath)) return new LicenseSnapshot(LicenseStatus.Missing, null, null, state.LastRefreshUtc);

        var snapshot = Evaluate(File.ReadAllText(TokenPath), state.LastRefreshUtc);
        // This runs on every load, whatever the token's status, and only after evaluation, so the
        // check above compares against the floor from earlier runs.
        Remember();

        // A stored block overrides only a valid snapshot. An invalid, expired or wrong-device
        // token keeps its own status and message.
        if (snapshot.IsValid && state.BlockedCode != null)
        {
            return snapshot with { Status = LicenseStatus.Blocked, Message = state.BlockedMessage };
        }
        return snapshot;
    }

    /// <summary>
    /// The clock rule that matters offline: the latest time known to this
    /// computer is the latest of the seen floor, the last refresh and the
    /// token's issue time. A clock more than <see cref="ClockTolerance"/> behind
    /// that is answered with a request to correct the date, and expiry is judged
    /// at whichever is later, the clock or that latest known time.
    /// </summary>
    private LicenseSnapshot Evaluate(string token, DateTimeOffset? lastRefresh)
    {
        if (_publicKey is null)
        {
            return new LicenseSnapshot(LicenseStatus.Invalid, null,
                "This build has no license key configured.", lastRefresh);
        }

        var claims = DesktopLicenseToken.Verify(token, _publicKey);
        if (claims is null)
        {
            return new LicenseSnapshot(LicenseStatus.Invalid, null,
                "The saved license could not be verified. Activate again.", lastRefresh);
        }

        if (claims.DeviceId != _device.DeviceId || claims.FingerprintHash != _device.FingerprintHash)
        {
            return new LicenseSnapshot(LicenseStatus.WrongDevice, claims,
                "This license was activated on a different computer. Activate it on this one.",
                lastRefresh);
        }

        var now = _clock.GetUtcNow();
        // Enumerable.Max over nullable values skips nulls and gives null only when all three are
        // null; then the clock itself is the latest known time. For example, if the floor is 40
        // hours ahead of the clock, then 40 > 36 and the date message is returned.
        var latestKnown = new[] { LatestSeenFloor(), lastRefresh, claims.IssuedAtUtc }.Max() ?? now;
        // Only a token with an expiry is held to the clock check; a token without one is never
        // refused for a clock set back.
        if (claims.ExpiresAtUtc is { } expiry && now < latestKnown - ClockTolerance)
            return new LicenseSnapshot(LicenseStatus.Invalid, claims,
                "This computer's date and time are behind. Correct them in Windows settings, then restart Cytanex.",
                lastRefresh);

        // Expiry is judged at the later of the clock and the latest known time, so setting the
        // clock back cannot make an expired token valid again. The clock may still run ahead.
        if (claims.IsExpiredAt(now > latestKnown ? now : latestKnown))
            return new LicenseSnapshot(LicenseStatus.Expired, claims, "This license has expired.", lastRefresh);

        return new LicenseSnapshot(LicenseStatus.Valid, claims, null, lastRefresh);
    }

    // ———————————————————————————————————————————
    // Commands
    // ———————————————————————————————————————————

    /// <summary>
    /// Activation is an ONLINE act: the token saved here is only ever one the
    /// server signed and this computer verified.
    /// </summary>
    public Task<DesktopLicenseOutcome> ActivateAsync(
        string licenseKey, string? deviceName, Guid? replaceActivationId,
        CancellationToken ct) =>
        ActivateCoreAsync(licenseKey, deviceName, replaceActivationId,
            r => _cloud.ActivateAsync(r, ct), ct);

    public Task<DesktopLicenseOutcome> ActivateForAccountAsync(
        string accessToken, string? deviceName, Guid? replaceActivationId, CancellationToken ct) =>
        ActivateCoreAsync("", deviceName, replaceActivationId,
            r => _cloud.ActivateForAccountAsync(accessToken, r, ct), ct);

    /// <summary>
    /// Whether a licence key is the key this computer's licence was issued for.
    /// Null when the answer needs the server and it could not be reached.
    /// </summary>
    public async Task<bool?> ConfirmKeyAsync(string? licenseKey, CancellationToken ct)
    {
        // Only a licence of kind "key" can be confirmed. An empty key or any other kind of licence
        // answers false without calling the server.
        if (string.IsNullOrWhiteSpace(licenseKey) || _current.Claims is not { Kind: "key" } held)
            return false;

        var hash = DesktopLicenseToken.HashKey(licenseKey);
        var stored = ReadState().KeyHash;
        // The stored hash answers locally. FixedTimeEquals returns false when the two lengths
        // differ.
        if (stored is not null)
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(stored), System.Text.Encoding.UTF8.GetBytes(hash));

        // A state saved before key hashes were kept: the only record that remains
        // is the key itself, so ask the server whether it is the key this licence
        // issued. Only a verified token for the same licence confirms.
        var report = await _cloud.ActivateAsync(new DesktopActivateRequest(
            licenseKey, _device.DeviceId, _device.FingerprintHash, DeviceName,
            _options.AppVersion, _device.OsVersion, null,
            DesktopPlatform.Normalize(_options.Platform)), ct);
        if (report.Offline) return null;
        if (!report.Ok || report.Value is not { Ok: true, Token: { } token } || _publicKey is null)
            return false;

        var issued = DesktopLicenseToken.Verify(token, _publicKey);
        // A token that fails verification gives null, which never matches the held licence id.
        if (issued?.LicenseId != held.LicenseId) return false;

        // Once the key hash is saved, later confirmations are answered without the server.
        WriteState(ReadState() with { KeyHash = hash });
        return true;
    }

    /// <summary>Starts a trial licence for this computer.</summary>
    public Task<DesktopLicenseOutcome> StartTrialAsync(string? deviceName, CancellationToken ct) =>
        ActivateCoreAsync("", deviceName, null,
            r => _cloud.StartTrialAsync(r, ct), ct);

    /// <summary>The order a customer is waiting on, or null once it has been delivered.</summary>
    public PendingOrder? CurrentOrder()
    {
        try
        {
            // Corrupt JSON reads as no order. IO faults still propagate to the caller.
            return File.Exists(OrderPath)
                ? JsonSerializer.Deserialize<PendingOrder>(File.ReadAllText(OrderPath), Json)
                : null;
        }
        catch (JsonException) { return null; }
    }

    public void ForgetOrder()
    {
        if (File.Exists(OrderPath)) File.Delete(OrderPath);
    }

    /// <summary>What messages call this device: a phone on the Android build, a computer elsewhere.</summary>
    private string DeviceNoun => DesktopPlatform.Normalize(_options.Platform) == "android" ? "phone" : "computer";

    /// <summary>The server's own words, held to 160 characters.</summary>
    internal static string Shorten(string? error)
    {
        var text = string.IsNullOrWhiteSpace(error) ? "no answer" : error.Trim();
        // 157 characters plus "..." makes exactly 160.
        return text.Length <= 160 ? text : text[..157] + "...";
    }

    /// <summary>
    /// Which product this install's own pages sell: <c>mobile</c> on the android build,
    /// <c>desktop</c> everywhere else. It is what an order placed HERE is for.
    /// </summary>
    public string DefaultProduct => DesktopPlatform.Normalize(_options.Platform) == "android" ? "mobile" : "desktop";

    /// <summary>
    /// Placing an order copies the claim secret to disk the instant the cloud
    /// answers, BEFORE this returns. That is the whole bet: bKash can take
    /// a couple of minutes to finish, the reader has nothing to do but wait,
    /// and if the app dies during that wait the order is not lost — the next
    /// launch finds it in order.json and finishes the exchange.
    /// </summary>
    public async Task<CloudResult<DesktopOrderPlacedDto>> PlaceOrderAsync(
        string planCode, bool withCloudSync, string name, string phone, string email,
        string methodId, string senderNumber, string trxId, CancellationToken ct,
        string? product = null, string? couponCode = null)
    {
        product ??= DefaultProduct;
        // The secret is 32 random bytes, written as 64 hex characters. It is created before the
        // call so the same value goes to the server and to disk.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var result = await _cloud.PlaceOrderAsync(new DesktopOrderInput(
            planCode, withCloudSync, name, phone, email, methodId, senderNumber, trxId,
            secret, _device.DeviceId, _device.FingerprintHash,
            null,
            product,
            string.IsNullOrWhiteSpace(couponCode) ? null : couponCode.Trim()), ct);

        // The order is written only when the cloud accepts it, so a refused order leaves no file
        // to claim.
        if (result is { Ok: true, Value: { } placed })
        {
            Directory.CreateDirectory(_options.LicenseDirectory);
            // Atomic, so a full disk cannot leave a half-written order that the
            // next launch cannot read.
            AtomicFile.WriteAllText(OrderPath, JsonSerializer.Serialize(new PendingOrder(
                placed.OrderId, secret, planCode, withCloudSync,
                placed.Amount, placed.CurrencyCode, trxId.Trim().ToUpperInvariant(), _clock.GetUtcNow()), Json));
        }

        return result;
    }

    /// <summary>
    /// The exchange behind "I have paid — check my order". The claim secret
    /// generated on this machine is sent only to the server the checkout was
    /// already talking to.
    /// </summary>
    public async Task<DesktopLicenseOutcome> ClaimOrderAsync(CancellationToken ct)
    {
        var order = CurrentOrder();
        if (order == null)
            return DesktopLicenseOutcome.Fail("not_activated", "There is no order waiting on this computer.");

        // Collecting an order is the same exchange as activating; it only needs
        // the device to say what it is.
        var outcome = await ActivateCoreAsync("", null, null,
            r => _cloud.ClaimOrderAsync(order.OrderId,
                new DesktopOrderClaimInput(order.ClaimSecret, r), ct), ct);

        // The order file is deleted only after a successful claim. Any failure, including being
        // offline, keeps it so the claim can be tried again.
        if (outcome.Ok) ForgetOrder();
        return outcome;
    }

    private async Task<DesktopLicenseOutcome> ActivateCoreAsync(
        string licenseKey, string? deviceName, Guid? replaceActivationId,
        Func<DesktopActivateRequest, Task<CloudResult<DesktopLicenseOutcome>>> send,
        CancellationToken ct)
    {
        // The gate lets only one of activation, refresh and deactivation run at a time. Load,
        // Tick, ConfirmKeyAsync and the order methods do not take it. SemaphoreSlim is not
        // reentrant, so code inside the gate must not call another gated command.
        await _gate.WaitAsync(ct);
        try
        {
            var name = string.IsNullOrWhiteSpace(deviceName) ? DeviceName : deviceName.Trim();
            var request = new DesktopActivateRequest(
                licenseKey, _device.DeviceId, _device.FingerprintHash, name, _options.AppVersion,
                _device.OsVersion, replaceActivationId,
                DesktopPlatform.Normalize(_options.Platform));

            var result = await send(request);
            // Being offline during activation changes nothing on disk; the previous licence, if
            // there was one, stays in force.
            if (result.Offline)
            {
                _log.LogWarning("Activation could not reach Cytanex Cloud: {Reason}", result.Error);
                return DesktopLicenseOutcome.Fail("offline",
                    $"Activation needs an internet connection once. Connect this {DeviceNoun} and try again. ({Shorten(result.Error)})");
            }
            if (!result.Ok || result.Value is null)
                return DesktopLicenseOutcome.Fail("error", result.Error ?? "Activation failed. Please try again.");
            // A refusal from the server reaches the caller unchanged, and nothing is saved.
            if (!result.Value.Ok) return result.Value;

            // The server's token has to verify against the embedded key and this device before
            // anything is written.
            var snapshot = Evaluate(result.Value.Token!, _clock.GetUtcNow());
            if (!snapshot.IsValid)
                return DesktopLicenseOutcome.Fail("invalid_token",
                    snapshot.Message ?? "The license could not be verified.");

            // Saving a new activation clears any stored block and keeps the latest-seen time. The
            // key hash is stored only when a key was given; trials, account activations and order
            // claims pass an empty key.
            Save(result.Value.Token!, new StoredState(null, null, _clock.GetUtcNow(), name,
                ReadState().LatestSeenUtc,
                licenseKey.Length > 0 ? DesktopLicenseToken.HashKey(licenseKey) : null));
            Publish(snapshot);

            _log.LogInformation("License activated (key …{Hint}, plan {Plan}).", snapshot.Claims!.KeyHint, snapshot.Claims.PlanCode);
            return result.Value;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Talks to the server only. A revocation or an extension is the SERVER's
    /// truth because a local edit cannot revoke or extend a signed token — but a
    /// silent server must not become a lockout: a transport fault returns the
    /// current snapshot unchanged.
    /// </summary>
    public async Task<LicenseSnapshot> RefreshAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Without a saved token there is nothing to present, so the server is not called.
            if (!File.Exists(TokenPath)) return _current;

            var presented = await File.ReadAllTextAsync(TokenPath, ct);
            var result = await _cloud.RefreshLicenseAsync(new DesktopRefreshRequest(presented, _options.AppVersion), ct);

            // Offline is not evidence. The file stays the truth.
            if (result.Offline || !result.Ok || result.Value is null) return _current;

            // A fresh token is saved only once it verifies here, and it clears any stored block.
            if (result.Value.Ok)
            {
                var candidate = Evaluate(result.Value.Token!, _clock.GetUtcNow());
                if (candidate.IsValid)
                {
                    // LatestSeenUtc and the key hash are carried over from the current state; only
                    // the block is cleared and the refresh time is set.
                    Save(result.Value.Token!, ReadState() with
                    {
                        BlockedCode = null,
                        BlockedMessage = null,
                        LastRefreshUtc = _clock.GetUtcNow(),
                    });
                    Publish(candidate);
                }
                // A fresh token that fails verification is neither saved nor used to clear a
                // block; the running snapshot stays as it is.
                return _current;
            }

            // Only the decisions that mean "this machine is no longer entitled"
            // are written down as a block. Activation still clears a block.
            var name = result.Value.Code;
            // Any other refusal code leaves the stored state and the snapshot untouched.
            bool serverHoldsBlock =
                name is "revoked" or "suspended" or "expired"
                     or "not_activated" or "no_subscription";
            if (serverHoldsBlock)
            {
                var state = ReadState() with
                {
                    BlockedCode = name,
                    BlockedMessage = result.Value.Message,
                    LastRefreshUtc = _clock.GetUtcNow(),
                };
                // The block is written before it is published, so a crash in between still blocks
                // the next start.
                WriteState(state);
                // The stored block decides the next start; this updates the running one.
                Publish(_current with { Status = LicenseStatus.Blocked, Message = result.Value.Message, LastRefreshUtc = state.LastRefreshUtc });
                _log.LogWarning("License server refused this computer: {Code}.", name);
            }
            return _current;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Off this computer, and the slot with it. The server is told first: if
    /// the call cannot be made, the slot stays held, which is the safe
    /// direction — a licence must never be cheaper to duplicate by setting
    /// the network cable down.
    /// </summary>
    public async Task<(bool ok, string? error)> DeactivateAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(TokenPath)) return (true, null);
            var token = await File.ReadAllTextAsync(TokenPath, ct);

            var result = await _cloud.DeactivateLicenseAsync(token, ct);
            if (result.Offline)
            {
                return (false,
                    "Deactivating needs an internet connection, so the slot is freed on the license.");
            }
            if (!result.Ok) return (false, result.Error ?? "Deactivation failed.");

            File.Delete(TokenPath);
            // This state has no device name, key hash or latest-seen time, so the latest-seen
            // floor now rests on the mirror.
            WriteState(new StoredState(null, null, _clock.GetUtcNow()));
            Publish(new LicenseSnapshot(LicenseStatus.Missing, null, null, _clock.GetUtcNow()));

            return (true, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Tick()
    {
        var state = ReadState();
        Remember();

        // Re-check the saved token so expiry is noticed while running; a stored
        // block stays as it is.
        if (File.Exists(TokenPath) && state.BlockedCode == null)
        {
            var fresh = Evaluate(File.ReadAllText(TokenPath), state.LastRefreshUtc);
            // The snapshot is republished only when its status changes, so a steady valid licence
            // does not raise Changed on every tick.
            if (fresh.Status != _current.Status) Publish(fresh);
        }
    }

    /// <summary>The saved token, for background channel handshakes.</summary>
    public string? Token => _current.IsValid && File.Exists(TokenPath) ? File.ReadAllText(TokenPath) : null;

    private void Save(string token, StoredState state)
    {
        Directory.CreateDirectory(_options.LicenseDirectory);
        // The token is written before the state. If the state write fails, the new token is
        // already in place and the old state stays.
        AtomicFile.WriteAllText(TokenPath, token);
        WriteState(state);
    }

    private StoredState ReadState()
    {
        var empty = new StoredState(null, null, null);
        // This is reset on every read, so it describes only the file most recently read.
        _stateWasPlain = false;
        try
        {
            if (!File.Exists(StatePath)) return empty;
            var raw = File.ReadAllText(StatePath).Trim();

            if (raw.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                // A protected file that cannot be opened without a protector counts as no state at
                // all. The block, the key hash and the latest-seen time all read as absent.
                if (_protector is null) return empty;
                raw = _protector.Unprotect(raw[ProtectedPrefix.Length..]);
            }
            else if (raw.StartsWith('{'))
            {
                // A plaintext file from an older build is accepted and sealed on the next save.
                _stateWasPlain = _protector is not null;
            }
            else
            {
                return empty;
            }

            // A file that holds the JSON literal null deserializes to null and is treated as
            // empty.
            return JsonSerializer.Deserialize<StoredState>(raw, Json) ?? empty;
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException
            or FormatException or IOException)
        {
            // JSON and IO faults also give empty state, but without a log line.
            if (ex is CryptographicException or FormatException)
                _log.LogWarning("license-state.json could not be verified; ignoring it.");
            return empty;
        }
    }

    private void WriteState(StoredState state)
    {
        Directory.CreateDirectory(_options.LicenseDirectory);
        var json = JsonSerializer.Serialize(state, Json);
        AtomicFile.WriteAllText(StatePath,
            _protector is null ? json : ProtectedPrefix + _protector.Protect(json));
        _stateWasPlain = false;

        // The mirror records the latest time this write holds.
        var floor = new[] { state.LatestSeenUtc, state.LastRefreshUtc }.Max();
        // The mirror gets the later of the two times, and nothing when both are null.
        if (floor is { } f) _mirror.Record(f);
    }

    /// <summary>
    /// "Latest seen" exists to catch the clock being set back: the latest time
    /// this computer is known to have seen, from the state file and the mirror.
    /// </summary>
    private DateTimeOffset? LatestSeenFloor() =>
        new[] { ReadState().LatestSeenUtc, _mirror.Read() }.Max();

    private void Remember()
    {
        var state = ReadState();
        var mirror = _mirror.Read();
        // The latest time seen only ever moves forward, to the clock when it is later.
        var seen = new[] { state.LatestSeenUtc, mirror }.Max();
        var now = _clock.GetUtcNow();
        // For example, if the latest seen is 2 hours ahead of the clock, it stays as it is; if the
        // clock is ahead, the clock becomes the latest seen.
        var latest = seen is { } s && s > now ? s : now;

        // A changed or plaintext file is rewritten; otherwise only the mirror is updated.
        if (state.LatestSeenUtc != latest || _stateWasPlain) WriteState(state with { LatestSeenUtc = latest });
        else _mirror.Record(latest);
    }

    /// <summary>
    /// One path, always raising `Changed`: a token change has to reach the
    /// host even when it moves between two verified states (most commonly
    /// WrongDevice → Valid on re-bind, or a renewal on the same device).
    /// </summary>
    private void Publish(LicenseSnapshot snapshot)
    {
        _current = snapshot;
        // Handlers run synchronously, and from the commands they run while the gate is held. A
        // handler that waits on a gated command will block forever.
        Changed?.Invoke(snapshot);
    }

    /// <summary>
    /// An order a customer has placed but whose licence has not yet been
    /// collected. Deliberately not a licence: it holds no token, and it is
    /// worthless on its own, which is the point of it existing.
    /// </summary>
    public sealed record PendingOrder(
        Guid OrderId,
        string ClaimSecret,
        string PlanCode,
        bool WithCloudSync,
        decimal Amount,
        string CurrencyCode,
        string TrxId,
        DateTimeOffset PlacedAtUtc);

    private sealed record StoredState(
        string? BlockedCode,
        string? BlockedMessage,
        DateTimeOffset? LastRefreshUtc,
        string? DeviceName = null,
        DateTimeOffset? LatestSeenUtc = null,
        string? KeyHash = null);
}
