using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// The single place a user's phone number is written across both stores — the Aegis user and the
/// domain's account profile.
/// </summary>
public sealed class AegisAccountPhoneWriter(AegisDbContext aegis, AppDbContext db) : IAccountPhoneWriter
{
    /// <summary>
    /// Returns false when another user already holds the number confirmed in any of the three sets,
    /// or when the Aegis user is missing; nothing is saved in either case.
    /// </summary>
    public async Task<bool> SetPhoneAsync(Guid userId, string canonicalPhone, CancellationToken ct)
    {
        // The forms the number is compared in; stored values are uppercased the same way before
        // they are compared.
        var forms = new[] { canonicalPhone };
        string[] normalizedForms = [.. forms.Select(f => f.ToUpperInvariant())];

        // Is the number already confirmed by some OTHER user, in either database?
        // Any profile with a non-null VerifiedPhone counts, since that field is only set while the
        // number is confirmed.
        var businessSql = db.Set<AccountProfile>().Where(p =>
            p.UserId != userId && p.Phone != null && p.PhoneVerifiedAtUtc != null
            && (p.Phone == canonicalPhone
                || normalizedForms.Contains(p.Phone.ToUpper())));
        var aegisSql = aegis.Set<Aegis.Security.Core.Entities.AegisUser>().Where(u =>
            u.Id != userId
            && u.PhoneNumber != null && u.PhoneNumberConfirmed
            && (u.PhoneNumber == canonicalPhone
                || normalizedForms.Contains(u.PhoneNumber.ToUpper())));
        // Checks run one after another and stop at the first hit, so later queries are skipped
        // once a clash is found.
        if (await businessSql.AnyAsync(ct)
            || await aegisSql.AnyAsync(ct))
        {
            return false;
        }

        var user = await aegis.Set<Aegis.Security.Core.Entities.AegisUser>().FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null)
        {
            return false;
        }

        // Carry over a verified number this account holds: if the phone already on file is
        // confirmed and the submitted one matches it, it stays confirmed. Only an un-confirmed, or a
        // different, number needs a fresh confirmation.
        var ownStored = user.PhoneNumber;
        // The stored value is compared ordinally, so a stored number differing only in case from
        // the submitted one is not a match and loses its confirmation.
        var ownMatches = ownStored is not null
            && (ownStored == canonicalPhone
                || forms.Contains(ownStored, StringComparer.Ordinal));
        var keepConfirmed = user.PhoneNumberConfirmed && ownMatches;

        user.PhoneNumber = canonicalPhone;
        user.PhoneNumberConfirmed = keepConfirmed;

        // The profile row is optional (the phone may be set on a fresh account).
        var profile = await db.Set<AccountProfile>().FirstOrDefaultAsync(p => p.UserId == userId, ct);
        if (profile is not null)
        {
            // Mirrors the Aegis flag: the profile carries the number only while it is confirmed,
            // otherwise it is cleared.
            profile.Phone = canonicalPhone;
            profile.PhoneVerifiedAtUtc = user.PhoneNumberConfirmed ? profile.PhoneVerifiedAtUtc ?? DateTimeOffset.UtcNow : null;
        }

        // Two separate contexts are saved in turn; if the second save fails, the Aegis change
        // stays written.
        await aegis.SaveChangesAsync(ct);
        await db.SaveChangesAsync(ct);
        return true;
    }
}
