using Aegis.Security.Core.Enums;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Adapts the Aegis identity database into Application.IUserDirectory.
///
/// Aegis owns user/role data in its own schema, so Application cannot reference it directly.
/// This adapter reads the Aegis context — "backend runs everything" applies, so the BP API can
/// see identity tables — and hands Application a pair of dictionaries. The application sync then
/// writes the already-resolved names onto BP's local columns.
/// </summary>
public sealed class AegisUserDirectory : IUserDirectory
{
    private readonly AegisDbContext _aegis;

    public AegisUserDirectory(AegisDbContext aegis) =>
        _aegis = aegis;

    public async Task<IReadOnlyDictionary<Guid, string>> GetDisplayNamesAsync(
        IReadOnlyCollection<Guid> userIds, CancellationToken ct)
    {
        if (userIds.Count == 0)
            return new Dictionary<Guid, string>();

        // Duplicate ids are removed so the IN list sent to the database stays small.
        var ids = userIds.Distinct().ToList();

        var rows = await _aegis.Users.AsNoTracking()
            .Where(u => ids.Contains(u.Id))
            .Select(u => new { u.Id, u.DisplayName, u.Email, u.UserName })
            .ToListAsync(ct);

        // Fallback order is display name, then email, then user name, then the id as text, so
        // every found id gets a non-empty name. Ids with no matching row are left out of the
        // result.
        return rows.ToDictionary(
            u => u.Id,
            u => string.IsNullOrWhiteSpace(u.DisplayName)
                ? (string.IsNullOrWhiteSpace(u.Email) ? u.UserName ?? u.Id.ToString() : u.Email!)
                : u.DisplayName!);
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetEmailsAsync(
        IReadOnlyCollection<Guid> userIds, CancellationToken ct)
    {
        if (userIds.Count == 0)
            return new Dictionary<Guid, string>();

        var ids = userIds.Distinct().ToList();

        // Users with a null or empty email are filtered in the query, so callers get only ids that
        // have a usable address.
        var rows = await _aegis.Users.AsNoTracking()
            .Where(u => ids.Contains(u.Id) && u.Email != null && u.Email != "")
            .Select(u => new { u.Id, u.Email })
            .ToListAsync(ct);

        return rows.ToDictionary(u => u.Id, u => u.Email!);
    }

    /// <summary>
    /// Searches Aegis users by email, username, display name or phone for the @-mention picker and
    /// reassignment. Uses the PeoplePatterns escaping so each term matches literally. Matches are
    /// ALL users, including not-yet-confirmed ones: staff may mention or assign someone who onboarded
    /// but has not confirmed their email, and confirmation is already unlikely for phone-created
    /// accounts. Results are deterministic (ordered by email) so repeated searches don't reshuffle.
    /// Terms shorter than two characters return nothing — a single letter would match nearly every
    /// user and make the picker useless.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> SearchUserIdsAsync(
        string term, int take, CancellationToken ct)
    {
        var t = term?.Trim();
        // Whitespace-only and single-character terms return no ids.
        if (string.IsNullOrEmpty(t) || t.Length < 2)
            return Array.Empty<Guid>();

        var query = _aegis.Users.AsNoTracking();

        // Every pattern adds its own Where, so a user must match all patterns, each against any of
        // the four fields. The "\\" escape lets a pattern match %, _ and backslash literally.
        foreach (var pattern in SearchTerms.PeoplePatterns(t))
            query = query.Where(u =>
                (u.Email != null && EF.Functions.ILike(u.Email!, pattern, "\\")) ||
                (u.UserName != null && EF.Functions.ILike(u.UserName!, pattern, "\\")) ||
                (u.DisplayName != null && EF.Functions.ILike(u.DisplayName!, pattern, "\\")) ||
                (u.PhoneNumber != null && EF.Functions.ILike(u.PhoneNumber!, pattern, "\\")));

        // Ordering by email keeps repeated searches stable; the limit is held to 1..200, so zero
        // or a negative take still returns at most one id.
        return await query
            .OrderBy(u => u.Email)
            .Take(Math.Clamp(take, 1, 200))
            .Select(u => u.Id)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyDictionary<Guid, DirectoryAccount>> GetAccountsAsync(
        IReadOnlyCollection<Guid> userIds, CancellationToken ct)
    {
        if (userIds.Count == 0)
            return new Dictionary<Guid, DirectoryAccount>();

        var ids = userIds.Distinct().ToList();

        var rows = await _aegis.Users.AsNoTracking()
            .Where(u => ids.Contains(u.Id))
            .Select(u => new
            {
                u.Id, u.UserName, u.Email, u.DisplayName, u.PhoneNumber,
                u.Status, u.EmailConfirmed, u.CreatedAt, u.LastLoginAt,
            })
            .ToListAsync(ct);

        // Status is passed as its enum name so Application needs no reference to the Aegis enums.
        return rows.ToDictionary(
            r => r.Id,
            r => new DirectoryAccount(
                r.Id, r.UserName, r.Email, r.DisplayName, r.PhoneNumber,
                r.Status.ToString(), r.EmailConfirmed, r.CreatedAt, r.LastLoginAt));
    }

    /// <summary>
    /// Returns null for a blank email or when no user has that normalized email.
    /// </summary>
    public async Task<Guid?> FindUserIdByEmailAsync(string email, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        // Upper-casing with the invariant culture must match how NormalizedEmail is stored, or
        // case-different emails will not be found.
        var norm = email.Trim().ToUpperInvariant();

        // Case-insensitive: match on NormalizedEmail.
        return await _aegis.Users.AsNoTracking()
            .Where(u => u.NormalizedEmail == norm)
            .Select(u => (Guid?)u.Id)
            .FirstOrDefaultAsync(ct);
    }
}
