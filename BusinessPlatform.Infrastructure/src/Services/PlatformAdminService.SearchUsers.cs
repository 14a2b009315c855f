using BusinessPlatform.Application.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    /// <summary>
    /// Returns owner user ids, not every matched person. It runs up to three capped reads, so the
    /// result can exceed SearchMatchLimit. Order is not defined, because it comes from a HashSet.
    /// </summary>
    public async Task<List<Guid>> SearchUsersAsync(string search, CancellationToken ct)
    {
        // Login emails come from the identity directory; every other match folds in with a set union.
        var people = BusinessPlatform.Application.Common.SearchTerms.PeoplePatterns(search);
        // With no usable pattern nothing is queried, so a blank search returns an empty list
        // instead of every user.
        if (people.Count == 0)
        {
            return [];
        }

        var emailMatches = new HashSet<Guid>(await _directory.SearchUserIdsAsync(search, SearchMatchLimit, ct));

        // Account profiles carry a person's name and phone as well as the email, so match all three.
        var personQuery = _db.AccountProfiles.AsNoTracking();
        // Each pattern adds another Where, so every pattern must match. A pattern may match a
        // different column each time.
        foreach (var pattern in people)
        {
            // Patterns use backslash as the escape character, so the patterns built from the
            // search must escape with the same character.
            personQuery = personQuery.Where(p =>
                EF.Functions.ILike(p.Email, pattern, @"\")
                || (p.FullName != null && EF.Functions.ILike(p.FullName, pattern, @"\"))
                || (p.Phone != null && EF.Functions.ILike(p.Phone, pattern, @"\")));
        }

        var fromCards = await personQuery
            .OrderBy(p => p.Email)
            .Take(SearchMatchLimit)
            .Select(p => p.UserId)
            .ToListAsync(ct);
        emailMatches.UnionWith(fromCards);

        // A business stands for its owner: searching a shop's name, phone or email finds the
        // person who runs it.
        var businessQuery = _db.Businesses.IgnoreQueryFilters().AsNoTracking();
        foreach (var pattern in people)
        {
            businessQuery = businessQuery.Where(b =>
                EF.Functions.ILike(b.Name, pattern, @"\")
                || (b.Phone != null && EF.Functions.ILike(b.Phone, pattern, @"\"))
                || (b.Email != null && EF.Functions.ILike(b.Email, pattern, @"\")));
        }

        var businessOwners = await businessQuery
            .OrderBy(b => b.Name)
            .Take(SearchMatchLimit)
            .Select(b => b.OwnerUserId)
            .ToListAsync(ct);
        var ownerMatches = new HashSet<Guid>(businessOwners);

        // The matched people join the result, and so do the owners of every business they are an
        // active member of — a member who is not the owner still leads to that business.
        if (emailMatches.Count > 0)
        {
            // The ids are copied into a list so Contains can become an SQL array test. The list is
            // taken before members' owners are added, so the expansion goes only one step.
            var ids = emailMatches.ToList();
            ownerMatches.UnionWith(ids);
            // The Distinct and the ordering by id before Take keep the capped owner set stable
            // between calls.
            var memberBusinesses = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
                .Join(_db.Businesses.IgnoreQueryFilters().AsNoTracking(),
                    m => m.BusinessId, b => b.Id, (m, b) => new { m, b })
                .Where(h => h.m.IsActive && ids.Contains(h.m.AegisUserId))
                .Select(h => h.b.OwnerUserId)
                .Distinct()
                .OrderBy(id => id)
                .Take(SearchMatchLimit)
                .ToListAsync(ct);
            ownerMatches.UnionWith(memberBusinesses);
        }

        return ownerMatches.ToList();
    }
}
