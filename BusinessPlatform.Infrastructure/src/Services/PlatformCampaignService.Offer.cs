/*
 * Checks the coupon an operator attaches to a campaign and writes its code into the campaign's
 * titles, bodies and link. WithOfferAsync first notes whether any of the four texts holds the
 * offer token, then loads the coupon by code and rejects it if it is missing, off, a partner code,
 * licence-only, or unusable at sendAt. A token without a coupon, or a coupon without a token,
 * fails validation, while neither passes the input through unchanged.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    /// <summary>
    /// Fills in the offer a campaign carries.
    ///
    /// This turns "here is your offer" into a coupon code in the message and in the link,
    /// when the campaign is created, never when it goes out.
    /// </summary>
    public async Task<Result<CreateCampaignInput>> WithOfferAsync(
        CreateCampaignInput input, DateTimeOffset sendAt, CancellationToken ct)
    {
        var mentions = new[] { input.TitleBn, input.TitleEn, input.BodyBn, input.BodyEn }
            .Any(t => t?.Contains(OfferToken, StringComparison.Ordinal) == true);

        // Trimming and upper-casing here, with ToUpper in the query, matches codes
        // case-insensitively, so " spring " finds SPRING.
        var code = input.OfferCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(code))
            return mentions
                ? Error.Validation("This message mentions {offerCode}. Pick the coupon to offer, or take that line out.")
                : Result.Success(input);

        // Only the fields the checks need are projected, with redemptions reduced to a count.
        var coupon = await _db.Coupons.AsNoTracking()
            .Where(c => c.Code.ToUpper() == code)
            .Select(c => new
            {
                c.Code, c.IsActive, c.AffiliateId, c.AppliesTo, c.ValidFromUtc,
                c.ValidUntilUtc, c.MaxRedemptions, Used = c.Redemptions.Count,
            })
            .FirstOrDefaultAsync(ct);

        if (coupon is null)
            return Error.Validation($"There is no coupon {code}. Create it under Billing → Coupons first.");
        if (!coupon.IsActive)
            return Error.Validation($"Coupon {coupon.Code} is switched off.");
        if (coupon.AffiliateId is not null)
            return Error.Validation($"{coupon.Code} is a partner's referral code. Use a campaign coupon.");
        if (coupon.AppliesTo == CouponScope.Licences)
            return Error.Validation($"{coupon.Code} only applies to lifetime licences, not plans.");

        // Both windows are judged at sendAt, not now; a coupon ending exactly at sendAt counts as
        // expired.
        if (coupon.ValidFromUtc is { } from && from > sendAt)
            return Error.Validation($"{coupon.Code} only starts on {CampaignText.FormatDate(from, "en")}, after this campaign goes out.");
        if (coupon.ValidUntilUtc is { } until && until <= sendAt)
            return Error.Validation($"{coupon.Code} expires before this campaign goes out.");
        // With a cap of 100 and 100 redemptions the coupon is used up; a cap of 0 always fails.
        if (coupon.MaxRedemptions is { } cap && coupon.Used >= cap)
            return Error.Validation($"{coupon.Code} has been used up ({cap} of {cap}).");

        // The code is carried by the link, whatever else the message does with it.
        if (!mentions) return Error.Validation("Say the offer in the message: put {offerCode} where the code should appear.");

        var link = input.LinkPath.Trim();
        // "/pricing" becomes "/pricing?coupon=SPRING", and "/pricing?plan=pro" becomes
        // "/pricing?plan=pro&coupon=SPRING".
        link += (link.Contains('?') ? "&" : "?") + "coupon=" + Uri.EscapeDataString(coupon.Code);

        // Replaces every occurrence of the token with the stored spelling; null texts stay null.
        string? Fill(string? text) => text?.Replace(OfferToken, coupon.Code, StringComparison.Ordinal);

        return Result.Success(input with
        {
            OfferCode = coupon.Code,
            TitleBn = Fill(input.TitleBn),
            TitleEn = Fill(input.TitleEn),
            BodyBn = Fill(input.BodyBn),
            BodyEn = Fill(input.BodyEn),
            LinkPath = link,
        });
    }
}
