/*
 * Records an affiliate attribution for a sign-on session and builds per-customer affiliate hit
 * rows for a tenant. AttributeSessionAsync hands the session to AccountAffiliateLedger.Record,
 * then invalidates the cached affiliate state for the account and hub.
 * ListTenantAffiliateCustomerHitsAsync loads affiliates, customers, email verifications and
 * first-capture states into in-memory dictionaries. It then joins them for each customer that
 * carries an affiliate nickname snapshot.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Common.Persistence;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Entities.Hubs;
using BusinessPlatform.Domain.Entities.Subscriptions;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    private readonly IPlatformDbContext _db;

    public AffiliateService(IPlatformDbContext db) => _db = db;

    public async Task<Result<AttributeReferralResultDto>> AttributeSessionAsync(
        Guid accountId, Guid hubId, string ssoSessionId, string subdomain,
        string? utmTag, CancellationToken ct = default)
    {
        // The match ignores case, so "None" and "NONE" are also discarded, while a null tag is not
        // equal to "none" and goes on to be recorded.
        if (string.Equals(utmTag, "none", StringComparison.OrdinalIgnoreCase))
        {
            return Result<AttributeReferralResultDto>.Success(AttributeReferralResultDto.Discarded());
        }

        var now = DateTimeOffset.UtcNow;
        var inserted = AccountAffiliateLedger.Record(
            accountId, hubId, ssoSessionId, utmTag, now, out var ledger);

        // Both the account's tag and the hub's captured-state tag are invalidated after recording,
        // so cached reads of either scope cannot keep the state from before this attribution.
        _db.InvalidateCacheTags(
            AccountAffiliateStateTag.ForAccount(accountId),
            AccountAffiliateStateTag.ForHub(hubId, AffiliateAttributeResolver.CapturedState));

        return Result<AttributeReferralResultDto>.Success(new AttributeReferralResultDto(
            inserted, ledger.FirstAttributeList(), ledger.LastAttributeList()));
    }

    public async Task<IReadOnlyList<AffiliateCustomerHitDto>> ListTenantAffiliateCustomerHitsAsync(
        IReadOnlyList<AccountIdentityDto> accounts, CancellationToken ct = default)
    {
        // Registration time is the earliest CreatedAt among the affiliate's accounts; an affiliate
        // with no accounts gets a null Min and falls back to its own CreatedAt.
        var aff = await _db.Affiliates.AsNoTracking().Select(a => new ValueTuple<Guid, string, DateTimeOffset>(
            a.Id, a.Nickname, a.Accounts.Select(x => (DateTimeOffset?)x.CreatedAt).Min() ?? a.CreatedAt)).ToListAsync(ct);
        // Two affiliates whose nicknames normalize to the same key make ToDictionary throw.
        var registrantByNick = aff.ToDictionary(
            x => NickLower(x.Item2), x => x.Item3, StringComparer.Ordinal);

        var cust = await _db.Customers.AsNoTracking()
            .Select(c => new ValueTuple<Guid, Guid, SubscriptionStatus, string?>(c.Id, c.PlatformUserId, c.Status, c.AffiliateNicknameSnapshot)).ToListAsync(ct);
        // Customers with a null or empty nickname snapshot produce no hit row.
        var rows = cust.Where(c => c.Item4 is { Length: > 0 })
                       .Select(c => (Outcome: c.Item3, NickLower: NickLower(c.Item4!),
                                     Remote: new RemoteRef(c.Item1.ToString(), c.Item2.ToString()))).ToList();

        var emails = await _db.EmailVerifications.AsNoTracking().Select(v => new ValueTuple<Guid, string, DateTime>(
            v.UserId, v.NewEmail, v.CreatedAt)).ToListAsync(ct);
        // For each user, the NewEmail of the oldest verification wins: records from day 1 and day
        // 3 yield the day-1 address.
        var emailByUser = emails.GroupBy(x => x.Item1).ToDictionary(
            g => g.Key, g => g.OrderBy(x => x.Item3).First().Item2);

        var ledgers = accounts.Select(a => (a.HubId, a.AccountId)).Distinct().ToList();
        // With no input accounts the state query is skipped and every row gets null capture
        // fields.
        var fa = ledgers.Count == 0
            ? new()
            : await _db.AccountAffiliateStates.AsNoTracking()
                .Where(s => ledgers.Contains(new ValueTuple<Guid, Guid>(s.HubId, s.AccountId)))
                .Select(s => new ValueTuple<Guid, Guid, string, DateTimeOffset, string?>(
                    s.HubId, s.AccountId, s.FirstCapturedSubdomain, s.FirstCapturedAt, s.FirstCapturedUtmTag))
                .ToListAsync(ct);
        var firstByLedger = fa.ToDictionary(k => (k.Item1, k.Item2), k => (Subdomain: k.Item3, CapturedAt: k.Item4, Utm: k.Item5));

        // Duplicate hub/account pairs in the input collapse to their first occurrence, matching the
        // de-duplicated ledger keys above.
        var accountByRemote = accounts.GroupBy(
            a => new RemoteRef(a.HubId.ToString(), a.AccountId.ToString())).ToDictionary(g => g.Key, g => g.First());

        var result = new List<AffiliateCustomerHitDto>();
        foreach (var c in rows)
        {
            AccountIdentityDto? account = null; string? email = null;
            // The email and first-capture data are filled only when the customer's RemoteRef is
            // among the keys built from the input accounts.
            if (c.Remote is not null && accountByRemote.TryGetValue(c.Remote, out account))
            {
                emailByUser.TryGetValue(account.PlatformUserId,
                    out var mail);
                email = mail;
            }

            string? src = null; DateTimeOffset? at = null; string? utmTag = null;
            if (account is not null &&
                firstByLedger.TryGetValue((account.HubId, account.AccountId), out var ft))
            {
                // A null captured subdomain becomes an empty string, so a found ledger entry never
                // reports a null source.
                src = ft.Subdomain ?? ""; at = ft.CapturedAt; utmTag = ft.Utm;
            }

            // Every customer row yields a hit; the registered time is null when the nickname
            // matches no affiliate.
            result.Add(new AffiliateCustomerHitDto(
                c.NickLower,
                registrantByNick.TryGetValue(c.NickLower, out var registered) ? registered : null,
                c.Outcome, email, src, at, utmTag));
        }

        return result;
    }
}
