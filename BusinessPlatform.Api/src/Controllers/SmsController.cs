using System.Text.RegularExpressions;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Sms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/sms")]
[Authorize]
public sealed class SmsController : ControllerBase
{
    private readonly ICurrentUser _user;
    private readonly ISmsCreditService _credits;
    private readonly ISmsTopUpService _topUps;
    private readonly IEntitlementService _entitlements;
    private readonly ISmsRelay _relay;
    private readonly ILogger<SmsController> _log;

    // Promotional links are the main fraud vector of a free trial — throwaway
    // accounts farming phishing links. A shortener or a bare ".com" counts.
    private static readonly Regex LinkPattern = new(
        @"(https?://|www\.|\b[a-z0-9-]+\.(com|net|org|xyz|top|link|bd|info|me|io|co|ly|shop|store|online|site|website|app|page|dev|live|click|vip|cc|biz|us|in|pk|tk|ml|ga|cf|gq|gl|to|ws|pro|club|fun|icu|cyou|buzz|work|life|world|today|tech|space|one|cn|ru)\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>How many alerts one request may carry — a guard, not a quota.</summary>
    public const int RelayMaxMessages = 300;

    /// <summary>
    /// Longest body a single relayed message may carry, in characters; a longer one rejects the
    /// whole request with 400.
    /// </summary>
    public const int RelayMaxBody = 700;

    public SmsController(ICurrentUser user, ISmsCreditService credits, ISmsTopUpService topUps,
        IEntitlementService entitlements, ISmsRelay relay, ILogger<SmsController> log)
    {
        _user = user;
        _credits = credits;
        _topUps = topUps;
        _entitlements = entitlements;
        _relay = relay;
        _log = log;
    }

    /// <summary>The caller's own balance and ledger.</summary>
    [HttpGet("balance")]
    public async Task<IActionResult> Balance(CancellationToken ct)
        => Ok(await _credits.GetBalanceAsync(_user.UserId, ct));

    /// <summary>
    /// The owner's own SMS count and headline alert settings — what the dashboard
    /// card needs and no more: no ledger, no prices, no pack list.
    /// </summary>
    [HttpGet("balance/brief")]
    [AnyMember("the caller's own account SMS count, no prices (dashboard card)")]
    public async Task<IActionResult> BalanceBrief(CancellationToken ct)
    {
        var b = await _credits.GetBalanceAsync(_user.UserId, ct);
        return Ok(new SmsBalanceBriefDto(b.Balance, b.LowBalanceThreshold,
            b.PurchasedExpiresAtUtc, b.PurchaseExpiringSoon));
    }

    [HttpGet("statement")]
    public async Task<IActionResult> Statement([FromQuery] int take = 50, CancellationToken ct = default)
    {
        // A payment credits the account owner, so a salesman reads the owner's ledger.
        var owner = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        return Ok(await _credits.ListEntriesAsync(owner, take, ct));
    }

    // ----- Buying ------------------------------------------------------------

    /// <summary>What a pack costs, read off the caller's own customer type.</summary>
    [HttpGet("quote")]
    public async Task<IActionResult> Quote([FromQuery] int credits, CancellationToken ct)
        => Ok(await _topUps.QuoteAsync(_user.UserId, credits, ct));

    /// <summary>
    /// How many segments a draft SMS needs — the dashboard's own quote
    /// is computed before anything is sent, and the number it shows must be the one
    /// the core charges on the day.
    /// </summary>
    [HttpPost("measure")]
    public IActionResult Measure([FromBody] SmsMeasureRequest input)
    {
        var info = SmsSegments.Measure(input.Body);
        return Ok(new { encoding = info.Encoding.ToString(), units = info.Units,
            segments = info.Segments, capacityPerSegment = info.CapacityPerSegment,
            remaining = info.Remaining });
    }

    // ----- Send through my own phone ------------------------------------------

    /// <summary>
    /// Sends alerts computed by another machine on this owner's account. An active
    /// plan or a live desktop licence opens the path; a "key" licence prefers the
    /// managed route, and a trial — by plan or by licence — may send no links.
    /// Replays carrying the same Idempotency-Key answer from cache.
    /// </summary>
    [HttpPost("relay")]
    public async Task<IActionResult> Relay([FromBody] SmsRelayRequest input,
        [FromServices] SmsRelayGuard guard, [FromServices] IDesktopLicenseService licenses,
        [FromServices] ICacheService cache, CancellationToken ct)
    {
        // A missing list is treated as empty, so it fails the count check below as a 400 rather
        // than throwing.
        var messages = input.Messages ?? Array.Empty<SmsRelayMessage>();
        if (messages.Count == 0 || messages.Count > RelayMaxMessages)
            return Problem($"Send between 1 and {RelayMaxMessages} messages at a time.", statusCode: 400, title: "Validation");
        // Every message is checked before any is sent, so one bad entry sends nothing from the
        // whole batch.
        if (messages.Any(m => string.IsNullOrWhiteSpace(m.To) || string.IsNullOrWhiteSpace(m.Body) || m.Body.Length > RelayMaxBody))
            return Problem($"Every message needs a number and a body of at most {RelayMaxBody} characters.", statusCode: 400, title: "Validation");

        // The whole call lands on one account: the credits and the log's OwnerId
        // are that account's, so only its owner may relay.
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        // A salesman resolves to his shop owner and is refused here; only the owner's own sign-in
        // gets past this check.
        if (ownerId != _user.UserId)
            return Problem(
                "Sign in on this device with the shop owner's Cytanex account to send SMS.",
                statusCode: 403,
                title: "Forbidden");

        var entitlement = await _entitlements.GetForUserAsync(ownerId, ct);
        var subscribed = entitlement.HasSubscription && entitlement.IsActiveAccess;

        // The licence is validated only when the header is present and not blank; otherwise it
        // stays null and only the plan can open the path.
        var licence = Request.Headers.TryGetValue("X-Cytanex-License", out var licenseKey)
                && !string.IsNullOrWhiteSpace(licenseKey)
            ? await licenses.ValidateLiveAsync(licenseKey!, ct)
            : null;
        if (!subscribed && licence is null)
            return Problem(
                "SMS from a device needs an active Cytanex plan or a Cytanex Desktop / Lifetime licence.",
                statusCode: 403,
                title: "SubscriptionInactive");

        // Trial spend stays throttled and without links.
        var trial = (subscribed && entitlement.IsTrialing && licence is null) || licence?.Kind == "trial";
        if (trial && messages.Any(m => LinkPattern.IsMatch(m.Body)))
            return Problem("Links cannot be sent by SMS during a trial.", statusCode: 400, title: "Validation");

        var now = DateTimeOffset.UtcNow;
        // The per-user call rate is checked before the idempotency lookup, so a replay also counts
        // as a call.
        var tooFrequent = guard.TryCall(_user.UserId, now);
        if (tooFrequent is not null)
            return Problem(tooFrequent, statusCode: 429, title: "TooManyRequests");

        // A reconnect replays the stash — the same keys come back. Replays
        // answer from cache and send nothing.
        var idemKey = Request.Headers.TryGetValue("Idempotency-Key", out var rawKey)
                      && rawKey.ToString() is { Length: > 0 and <= 100 } k
            ? $"smsrelay:{ownerId:N}:{k}"
            : null;
        if (idemKey is not null)
        {
            // The lookup writes a null entry when the key is unseen. A non-null value means an
            // earlier call finished, and its results are returned without sending again.
            var prior = await cache.GetOrSetAsync(idemKey, TimeSpan.FromHours(24),
                _ => Task.FromResult<List<NotificationSendResult>?>(null), ct);
            if (prior is not null)
                return Ok(prior);
            // Begin refuses a key that is already in flight, so two concurrent replays cannot both
            // send. End in the finally block frees the key on every path after this.
            if (!guard.Begin(idemKey))
                return Problem("These messages are still being sent.", statusCode: 409, title: "Conflict");
        }

        try
        {
            // Credits for the whole batch are reserved before sending. A failed reservation
            // returns 429, and the finally block still ends the key.
            var reservation = guard.TryReserve(ownerId, messages.Count, trial, now);
            if (reservation is not null)
                return Problem(reservation, statusCode: 429, title: "TooManyRequests");

            using var _ = SmsLogScope.Begin(SmsLogSource.Relay, ownerId);
            var sent = await _relay.SendForOwnerAsync(ownerId,
                messages.Select(m => new OutboundMessage(m.To.Trim(), null, m.Body)).ToList(),
                ct, purchasedOnly: licence?.Kind == "key");
            var results = sent.ToList();

            // All refused → full refund; otherwise release the unused reservation.
            guard.Release(ownerId, results.Count(r => !r.Success), now);
            if (idemKey is not null)
            {
                // Store the answer for replays in place of the empty entry the lookup left.
                await cache.RemoveAsync(idemKey, ct);
                await cache.GetOrSetAsync(idemKey, TimeSpan.FromHours(24), _ => Task.FromResult(results), ct);
            }

            // Total credits are summed from the per-message results, so the log shows what was
            // actually charged.
            _log.LogInformation("SMS relay for owner {Owner}: {Sent}/{Total} sent, {Credits} credit(s), licence {Licence}.",
                ownerId, results.Count(r => r.Success), results.Count, results.Sum(r => r.Credits),
                licence?.LicenseId);
            return Ok(results);
        }
        finally
        {
            if (idemKey is not null)
                guard.End(idemKey);
        }
    }

    /// <summary>My own top-up history — what I'm buying and what it will cost.</summary>
    [HttpGet("topups")]
    public async Task<IActionResult> MyTopUps(CancellationToken ct)
        => Ok(await _topUps.ListMineAsync(_user.UserId, ct));

    /// <summary>Orders credits for the caller.</summary>
    [HttpPost("topups")]
    public async Task<IActionResult> BuyCredits([FromBody] SubmitSmsTopUp input, CancellationToken ct)
        => (await _topUps.SubmitAsync(_user.UserId, input, ct)).ToOk();
}
