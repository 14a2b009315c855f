using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// OTP-gate for every bulk MARKETING SMS. An outbound promotional /
/// personal-contact SMS must only ever reach a mobile number that the person
/// PROVED they own: SSL OTP-verified at sign-up
/// (<c>AccountProfile.PhoneVerifiedAtUtc</c>).
/// </summary>
public static class MarketingPhones
{
    public const string NotVerifiedReason = "sms: mobile number not verified";

    public const string NotVerifiedMessage =
        "এই মোবাইল নম্বরটি সাইন-আপের সময় ভেরিফাই করা হয়নি, তাই মার্কেটিং SMS যাবে না। "
        + "This mobile number was not verified at sign-up, so a marketing SMS cannot be sent to it.";

    /// <summary>
    /// Of the given profile ids, the ones whose mobile number the person
    /// OTP-verified (SSL) at sign-up. A marketing SMS to a profile NOT in this
    /// set is blocked with <see cref="NotVerifiedReason"/>.
    /// </summary>
    public static async Task<HashSet<Guid>> VerifiedAsync(
        AppDbContext db, IReadOnlyCollection<Guid> userIds, CancellationToken ct)
    {
        // An empty input returns an empty set without querying, so every recipient is treated as
        // unverified and blocked.
        if (userIds.Count == 0) return [];
        // Duplicates are dropped before building the IN list, so repeated ids cost nothing in the
        // query; the result set holds each verified id once.
        var ids = userIds.Distinct().ToList();
        // Profiles with no verification timestamp, or with no row at all, stay out of the set.
        return (await db.AccountProfiles.AsNoTracking()
                .Where(p => ids.Contains(p.UserId) && p.PhoneVerifiedAtUtc != null)
                .Select(p => p.UserId)
                .ToListAsync(ct))
            .ToHashSet();
    }
}
