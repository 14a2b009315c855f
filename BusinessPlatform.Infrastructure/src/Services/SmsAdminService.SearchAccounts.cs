/*
 * Finds accounts for an SMS admin search from either an id or free text, and returns up to ten
 * cards with name, email, phone, owned business names and current SMS balance. A parsed Guid
 * resolves to a business owner or is taken as the account itself. Text is matched against
 * businesses, account profiles and the user store, with each source capped at 20 results. All
 * matches collect in the ordered, duplicate-free owners list, which later steps rank and then
 * enrich with batched lookups keyed by the final ids.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SmsAdminService : ISmsAdminService
{
    public async Task<IReadOnlyList<SmsAccountMatchDto>> SearchAccountsAsync(string query, CancellationToken ct)
    {
        var q = (query ?? string.Empty).Trim();
        // Null becomes empty and is trimmed, so null, blank or one-character input returns an
        // empty list without touching the database.
        if (q.Length < 2) return Array.Empty<SmsAccountMatchDto>();

        var owners = new List<Guid>();
        // Adds an id only once and keeps first-seen order, which the ranking below relies on.
        void Own(Guid id) { if (!owners.Contains(id)) owners.Add(id); }

        if (Guid.TryParse(q, out var asId))
        {
            // A business id resolves to its owner; any other id is taken as the account itself.
            var asOwner = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
                .Where(b => b.Id == asId).Select(b => (Guid?)b.OwnerUserId).FirstOrDefaultAsync(ct);
            Own(asOwner ?? asId);
        }
        else
        {
            // Every pattern must match (the Where calls are ANDed).
            var people = SearchTerms.PeoplePatterns(q);
            if (people.Count == 0) return Array.Empty<SmsAccountMatchDto>();
            var biz = _db.Businesses.IgnoreQueryFilters().AsNoTracking().Where(b => !b.IsDeleted);
            foreach (var pat in people)
                biz = biz.Where(b => EF.Functions.ILike(b.Name, pat, "\\")
                    || (b.Phone != null && EF.Functions.ILike(b.Phone, pat, "\\")));
            // Takes the owners of the first 20 matching businesses by name, so an owner of several
            // matching businesses is added only once.
            foreach (var id in await biz.OrderBy(b => b.Name).Select(b => b.OwnerUserId).Take(20).ToListAsync(ct))
                Own(id);

            // Accounts whose email / name / phone matches.
            var prof = _db.AccountProfiles.AsNoTracking();
            foreach (var pat in people)
                prof = prof.Where(p => EF.Functions.ILike(p.Email, pat, "\\")
                    || (p.FullName != null && EF.Functions.ILike(p.FullName, pat, "\\"))
                    || (p.Phone != null && EF.Functions.ILike(p.Phone, pat, "\\")));
            foreach (var id in await prof.OrderBy(p => p.Email).Select(p => p.UserId).Take(20).ToListAsync(ct))
                Own(id);

            // Identity's own matcher finds accounts the pattern searches above miss.
            foreach (var id in await _users.SearchUserIdsAsync(q, 20, ct))
                Own(id);
        }

        // Owners of businesses in which a matched account is a member (text searches only).
        var memberOwners = Guid.TryParse(q, out _)
            ? new List<Guid>()
            : await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
                .Where(b => !b.IsDeleted && b.Members.Any(m => owners.Contains(m.AegisUserId)) && !owners.Contains(b.OwnerUserId))
                .Select(b => b.OwnerUserId).Distinct().OrderBy(o => o).Take(10).ToListAsync(ct);

        // Text searches also add owners of businesses where a matched account is a member, and
        // ownedAny then marks which matched ids own any business, deleted ones included.
        var ownedAny = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => owners.Contains(b.OwnerUserId))
            .Select(b => b.OwnerUserId).Distinct().ToListAsync(ct);
        // Ranking puts matched owners first, then member-business owners, then matched ids owning
        // nothing, and cuts to ten. Example: owners [A, B] with only B owning a business and
        // memberOwners [C] gives [B, C, A].
        var ids = owners.Where(ownedAny.Contains).Concat(memberOwners)   // MATCHING owners first
            .Concat(owners.Where(id => !ownedAny.Contains(id)))
            .Distinct().Take(10).ToList();
        if (ids.Count == 0) return Array.Empty<SmsAccountMatchDto>();

        var names = await _users.GetDisplayNamesAsync(ids, ct);
        var emails = await _users.GetEmailsAsync(ids, ct);

        var profiles = await _db.AccountProfiles.AsNoTracking()
            .Where(p => ids.Contains(p.UserId))
            .ToDictionaryAsync(p => p.UserId, p => p.Phone, ct);
        // Business names per owner, so a card can show which businesses the
        // account owns without opening it.
        var shopNames = (await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => ids.Contains(b.OwnerUserId) && !b.IsDeleted)
            .Select(b => new { b.OwnerUserId, b.Name })
            .ToListAsync(ct))
            .GroupBy(b => b.OwnerUserId)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Name)));
        // One timestamp serves both expiry checks, so they agree on the same instant.
        var now = DateTimeOffset.UtcNow;
        // Included credits count only while the period has no end or hasn't ended, and purchased
        // credits only until they expire. For example, 50 included with an ended period plus 30
        // unexpired purchased gives 30.
        var balances = await _db.SmsWallets.AsNoTracking()
            .Where(w => ids.Contains(w.OwnerUserId))
            .Select(w => new
            {
                w.OwnerUserId,
                Balance = (w.PeriodEndUtc == null || w.PeriodEndUtc > now ? w.IncludedRemaining : 0)
                        + (w.PurchasedExpiresAtUtc == null || w.PurchasedExpiresAtUtc > now ? w.PurchasedRemaining : 0),
            })
            .ToDictionaryAsync(w => w.OwnerUserId, w => w.Balance, ct);

        // Blank names, emails and phones become null. An account without a wallet gets balance 0.
        return ids.Select(id => new SmsAccountMatchDto(id,
            names.TryGetValue(id, out var displayName) && !string.IsNullOrWhiteSpace(displayName) ? displayName : null,
            emails.TryGetValue(id, out var email) && !string.IsNullOrWhiteSpace(email) ? email : null,
            profiles.TryGetValue(id, out var phone) && !string.IsNullOrWhiteSpace(phone) ? phone : null,
            shopNames.TryGetValue(id, out var owns) ? owns : null,
            balances.TryGetValue(id, out var bal) ? bal : 0)).ToList();
    }
}
