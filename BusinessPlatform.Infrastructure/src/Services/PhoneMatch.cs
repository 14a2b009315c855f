using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Phone matching shared by every surface that looks a person up by phone number.
/// Candidates are narrowed in the database by their last 6 digits and then compared
/// in their canonical local form.
/// </summary>
internal static class PhoneMatch
{
    /// <summary>The canonical local 11-digit "01XXXXXXXXX" mobile shape, or null if it isn't a real one.</summary>
    public static string? Local(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Digits only; the longer "880" prefix is tested before "88".
        string d = new([.. raw.Where(char.IsAsciiDigit)]);
        // Example: "+880 1712-345678" strips to 8801712345678, and dropping "880" then prefixing
        // "0" gives 01712345678.
        if (d.StartsWith("880") && d.Length == 13) d = "0" + d[3..];            // 8801XXXXXXXXX
        else if (d.StartsWith("88") && d.Length == 13) d = d[2..];             // 88XXXXXXXXXXX
        else if (d.Length == 10 && d[0] == '1') d = "0" + d;                   // 1XXXXXXXXX
        // Any other length or prefix gives null, so a non-mobile input never reaches the database
        // lookup.
        return d.Length == 11 && d.StartsWith("01") ? d : null;
    }

    /// <summary>The account identity a phone matched.</summary>
    public sealed record Match(Guid Id, string Name, decimal Balance, int RewardPoints = 0);

    /// <summary>
    /// Match a local 11-digit phone by its last 6 digits (at most 50 candidates), largest absolute balance first.
    /// <paramref name="customersOnly"/> leaves suppliers out.
    /// </summary>
    public static async Task<IReadOnlyList<Match>> PartiesAsync(
        AppDbContext db, string local, bool customersOnly, CancellationToken ct)
    {
        // Expects at least 6 characters, which a value from Local always has. The leading % lets
        // stored phones with any prefix or spacing before the last 6 digits match.
        string tail = $"%{local[^6..]}";
        IQueryable<Party> q = db.Parties.AsNoTracking()
            .Where(p => p.IsActive && !p.IsSystemWalkIn && p.Phone != null
                        && EF.Functions.Like(p.Phone, tail));
        if (customersOnly) q = q.Where(p => p.Kind != PartyKind.Vendor);
        // Ordering by Id before Take keeps the 50 candidates the same from call to call.
        var rows = await q.OrderBy(p => p.Id)
            .Select(p => new { p.Id, p.Name, p.Phone, p.Balance, p.RewardPoints })
            .Take(50).ToListAsync(ct);
        // Different numbers can share the last 6 digits, so each candidate is compared again in
        // its canonical form.
        return rows.Where(r => PhoneMatch.Local(r.Phone) == local)
            .OrderByDescending(r => Math.Abs(r.Balance))
            .Select(r => new Match(r.Id, r.Name, r.Balance, r.RewardPoints))
            .ToList();
    }
}
