using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Sends customer SMS, charging the business owner's credits for every message.
/// </summary>
/// <remarks>
/// <para>
/// Decorates <see cref="FallbackNotificationSender"/>: every other channel is
/// passed to it unchanged, while <see cref="NotificationChannel.Sms"/>
/// is handled here — charged against
/// <see cref="ISmsCreditService"/> and sent through
/// <see cref="ISmsSender"/>.
/// </para>
/// <para>
/// Credits are reserved up front and refunded for any part of the batch the
/// gateway refuses, so a rejected number never costs the owner a credit — and a
/// short balance is reported as such rather than as a code fault.
/// </para>
/// </remarks>
public sealed class SmsNotificationSender : INotificationSender, ISmsRelay
{
    // The owner and Lifetime lookups are cached per tenant so that a batch does
    // not make a database round-trip per message.
    private static readonly TimeSpan OwnerTtl = TimeSpan.FromMinutes(5);

    private readonly ISmsSender _gateway;
    private readonly ISmsCreditService _credits;
    private readonly INotificationSender _fallback;
    private readonly ITenantContext _tenant;
    private readonly AppDbContext _db;
    private readonly ICacheService _cache;
    private readonly ILogger<SmsNotificationSender> _log;

    public SmsNotificationSender(
        ISmsSender gateway,
        ISmsCreditService credits,
        FallbackNotificationSender fallback,
        ITenantContext tenant,
        AppDbContext db,
        ICacheService cache,
        ILogger<SmsNotificationSender> log)
    {
        _gateway = gateway;
        _credits = credits;
        _fallback = fallback;
        _tenant = tenant;
        _db = db;
        _cache = cache;
        _log = log;
    }

    public async Task<NotificationSendResult> SendAsync(
        NotificationChannel channel, string to, string subject, string body, CancellationToken ct)
    {
        // Non-SMS channels are the existing behaviour, untouched.
        if (channel != NotificationChannel.Sms)
        {
            return await _fallback.SendAsync(channel, to, subject, body, ct);
        }

        if (!_gateway.IsConfigured)
        {
            return new NotificationSendResult(false, null, "SMS is not available right now. Please try again later.");
        }

        // Normalised before the credit is charged — a rejected number must not
        // cost the owner anything.
        var msisdn = Msisdn.Normalize(to);
        if (msisdn is null || !Msisdn.IsValidBdMobile(msisdn))
        {
            return new NotificationSendResult(false, null, $"'{to}' is not a valid mobile number.");
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return new NotificationSendResult(false, null, "The message is empty.");
        }

        var ownerId = await ResolveOwnerAsync(ct);
        // This check happens before any debit, so an unresolved owner never reaches the credit
        // service.
        if (ownerId == Guid.Empty)
        {
            // No attributable owner means no defensible charge — refuse rather
            // than sending a message that cannot be billed (fail-closed).
            return new NotificationSendResult(false, null, "Could not determine which account to charge for this SMS.");
        }

        // Each segment costs one credit. A body that needs several segments is charged that many
        // times, and the same count goes into the result.
        var segments = SmsSegments.Count(body);

        // A Lifetime shop is charged from the purchased pool; any other account
        // keeps charging the general pool.
        var viaLive = await IsLifetimeShopAsync(ct);
        // The pool picked here has to match the refund pool further down, or a refused send would
        // move credits from one pool into the other.
        var ok = viaLive ? await _credits.TryDebitPurchasedAsync(ownerId, segments, ct)
                         : await _credits.TryDebitAsync(ownerId, segments, ct);
        if (!ok)
        {
            return new NotificationSendResult(false, null, viaLive
                ? "Not enough bought SMS credits. A Lifetime shop sends from credits you buy; the plan's monthly SMS are for the cloud app only."
                : segments > 1
                    ? $"Not enough SMS credits — this message costs {segments}. Buy more to keep sending."
                    : "Not enough SMS credits. Buy more to keep sending.");
        }

        // Tag this gateway call as a customer send with the seller's owner and
        // business.
        using var smsTag = SmsLogScope.Begin(
            SmsLogSource.Customer, ownerId,
            _tenant.BusinessId == Guid.Empty ? (Guid?)null : _tenant.BusinessId);

        SmsSendResult result;
        result = await _gateway.SendAsync(new SmsMessage(msisdn, body), ct);

        if (result.Success)
        {
            return new NotificationSendResult(true, result.MessageId, null, segments);
        }

        // The gateway refused it — give the credit back so only delivered
        // messages are ever charged.
        if (viaLive)
        {
            await _credits.RefundPurchasedAsync(ownerId, segments, ct);
        }
        else
        {
            await _credits.RefundAsync(ownerId, segments, ct);
        }

        // Only configuration faults are logged as errors. Other refusals just return the gateway's
        // message to the caller.
        if (result.IsConfigurationFault)
        {
            _log.LogError("SMS gateway configuration fault while sending for owner {Owner}: {Error}",
                ownerId, result.Error);
        }

        return new NotificationSendResult(false, null,
            result.Error ?? "The SMS could not be sent.");
    }

    public async Task<IReadOnlyList<NotificationSendResult>> SendBatchAsync(
        NotificationChannel channel, IReadOnlyList<OutboundMessage> messages, CancellationToken ct)
    {
        if (channel != NotificationChannel.Sms)
        {
            return await _fallback.SendBatchAsync(channel, messages, ct);
        }

        // An empty batch returns before any owner lookup or database query.
        if (messages.Count == 0) return Array.Empty<NotificationSendResult>();

        var ownerId = await ResolveOwnerAsync(ct);
        // This path uses the tenant's owner and Lifetime flag. An owner that cannot be resolved
        // comes through as Guid.Empty and is refused in SendForOwnerAsync.
        return await SendForOwnerAsync(ownerId, messages, ct, purchasedOnly: await IsLifetimeShopAsync(ct));
    }

    /// <summary>
    /// Sends a batch charged to an explicit account rather than the calling
    /// one. When <paramref name="purchasedOnly"/> is set, only bought credits
    /// are charged and refunded.
    /// </summary>
    public async Task<IReadOnlyList<NotificationSendResult>> SendForOwnerAsync(
        Guid ownerId, IReadOnlyList<OutboundMessage> messages, CancellationToken ct, bool purchasedOnly = false)
    {
        // Callers can reach this method directly, so it repeats the empty-batch check.
        if (messages.Count == 0) return Array.Empty<NotificationSendResult>();

        // Refuse before normalising — a gateway that cannot send spends nothing.
        if (!_gateway.IsConfigured)
        {
            return Refused(messages.Count, "SMS is not available right now. Please try again later.");
        }

        // Guid.Empty here means nobody could be charged, so the entire batch is refused.
        if (ownerId == Guid.Empty)
        {
            // No explicit owner and no tenant to resolve one from: refuse to
            // send while nobody can be charged.
            return Refused(messages.Count, "Could not determine which account to charge for these messages.");
        }

        // Validate and measure first — the batch is charged once, up front, and
        // a message that will never be handed to the gateway costs nothing.
        var segments = new int[messages.Count];
        var outbound = new List<SmsMessage>(messages.Count);
        var indexOf = new List<int>(messages.Count);
        // Each slot in results is filled in only once: by validation, by a credit refusal, or by
        // the gateway's outcome.
        var results = new NotificationSendResult[messages.Count];

        for (var i = 0; i < messages.Count; i++)
        {
            var msisdn = Msisdn.Normalize(messages[i].To);
            // An empty body is rejected here along with a bad number, under the same
            // invalid-number message, so neither one is charged.
            if (msisdn is null || !Msisdn.IsValidBdMobile(msisdn) || string.IsNullOrWhiteSpace(messages[i].Body))
            {
                results[i] = new NotificationSendResult(false, null, $"'{messages[i].To}' is not a valid mobile number.");
                continue;
            }

            segments[i] = SmsSegments.Count(messages[i].Body);
            outbound.Add(new SmsMessage(msisdn, messages[i].Body));
            indexOf.Add(i);
        }

        // When every message was rejected, nothing is debited and the gateway is never called.
        if (outbound.Count == 0) return results;

        // Only messages that reached outbound are summed; rejected slots keep segments at zero and
        // are never charged. Three valid messages of 1, 2 and 1 segments debit 4 credits in one
        // call.
        var totalCredits = indexOf.Sum(i => segments[i]);

        // The whole batch is debited at once, so a balance that covers only part of it sends
        // nothing at all.
        var debited = purchasedOnly ? await _credits.TryDebitPurchasedAsync(ownerId, totalCredits, ct)
                                    : await _credits.TryDebitAsync(ownerId, totalCredits, ct);
        if (!debited)
        {
            var refused = new NotificationSendResult(false, null, purchasedOnly
                ? $"Not enough bought SMS credits — this needs {totalCredits:N0}. Lifetime sends from credits you buy; the plan's monthly SMS are for the cloud app only."
                : $"Not enough SMS credits — this campaign needs {totalCredits:N0}. Buy more and try again.");
            // Every message that passed validation shares the same refusal result, while slots
            // already rejected keep their invalid-number error.
            foreach (var i in indexOf) results[i] = refused;
            return results;
        }

        // Tag the gateway calls as customer sends with the seller's owner and
        // business.
        using var smsTag = SmsLogScope.Begin(
            SmsLogSource.Customer, ownerId,
            _tenant.BusinessId == Guid.Empty ? (Guid?)null : _tenant.BusinessId);

        // raw is read by position o, so the gateway's batch result must line up one-for-one with
        // outbound; indexOf maps each position back to the caller's slot in results.
        var raw = await _gateway.SendBatchAsync(outbound, ct);
        var refund = 0;
        for (var o = 0; o < indexOf.Count; o++)
        {
            var i = indexOf[o];
            var r = raw[o];
            if (r.Success)
            {
                results[i] = new NotificationSendResult(true, r.MessageId, null, segments[i]);
            }
            else
            {
                // Refunds are added up and returned in a single call after the loop. If the
                // 2-segment message above is refused, 2 credits go back and the owner pays 2.
                refund += segments[i];
                results[i] = new NotificationSendResult(
                    false, null, r.Error ?? "The SMS could not be sent.");
            }
        }

        if (refund > 0)
        {
            if (purchasedOnly)
            {
                await _credits.RefundPurchasedAsync(ownerId, refund, ct);
            }
            else
            {
                await _credits.RefundAsync(ownerId, refund, ct);
            }
            _log.LogWarning("Refunded {Credits} SMS credit(s) to owner {Owner} after a failed batch.", refund, ownerId);
        }
        return results;
    }

    /// <summary>
    /// All the entries share a single result instance.
    /// </summary>
    private static NotificationSendResult[] Refused(int count, string error) =>
        Enumerable.Repeat(new NotificationSendResult(false, null, error), count).ToArray();

    /// <summary>
    /// True only when the calling tenant is a real business with a Live desktop
    /// management entry. A missing or platform tenant stays on the monthly path.
    /// </summary>
    private async Task<bool> IsLifetimeShopAsync(CancellationToken ct)
    {
        var businessId = _tenant.BusinessId;
        // An empty or platform tenant never counts as a Lifetime shop, and no lookup is made for
        // it.
        if (businessId == Guid.Empty || businessId == TenantIds.Platform)
        {
            return false;
        }

        // The answer is cached per business for OwnerTtl, so a change to the shop's Live entry can
        // take up to five minutes to apply.
        var cacheKey = $"smslifetime:biz:{businessId:N}";
        return await _cache.GetOrSetAsync(cacheKey, OwnerTtl,
            async c => await _db.DesktopManagedBusinesses.AsNoTracking()
                .AnyAsync(m => m.BusinessId == businessId
                    && m.Mode == DesktopSyncMode.Exclusive, c), ct);
    }

    /// <summary>
    /// Resolves the business owner's <em>user</em> id — the identity SMS credits
    /// are keyed to. Cached per tenant to spare the database a round-trip per
    /// batch; an unresolved owner is the <see cref="Guid.Empty"/> sentinel.
    /// </summary>
    private async Task<Guid> ResolveOwnerAsync(CancellationToken ct)
    {
        var businessId = _tenant.BusinessId;
        // Platform and empty tenants have no owner to charge, so both map to the Guid.Empty
        // sentinel.
        if (businessId == Guid.Empty || businessId == TenantIds.Platform)
        {
            return Guid.Empty;
        }

        var cacheKey = $"smsowner:biz:{businessId:N}";

        return await _cache.GetOrSetAsync(cacheKey, OwnerTtl,
            async c =>
            {
                // Query filters are skipped so the owner can still be found even when the tenant
                // filters would hide the business.
                var owner = await _db.Businesses
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(b => b.Id == businessId)
                    .Select(b => b.OwnerUserId)
                    .FirstOrDefaultAsync(c);

                return owner;
            }, ct);
    }
}
