using BusinessPlatform.Domain.Billing;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// The audience-selection filter for the campaign composer: which people to
/// reach, expressed as criteria that are resolved into recipients at
/// preview/send time rather than stored as a list.
///
/// The default <c>Source="accounts"</c> is the registered-account base,
/// narrowed by:
///   - <see cref="PlanCodes"/>     : users on any of these plans
///   - <see cref="BillingCycles"/> : users with a subscription in any of these cycles
///   - <see cref="Lifecycle"/>     : the user's lifecycle stage
///     (<see cref="CampaignLifecycle"/>); <see cref="LifecycleDays"/> is the
///     day window the time-windowed stages consult
///   - <see cref="InactiveDays"/>  : last application session older than N days (or never)
///   - <see cref="Adoption"/>      : <c>onboarded</c> / <c>not-onboarded</c>
///   - <see cref="Licence"/>       : <c>physical-cd</c> / <c>zero-rated</c> / <c>promo</c>
///   - <see cref="CloudSyncExpiringDays"/> : next cloud-sync period ends within N days
///   - <see cref="SignedUpFrom"/>/<see cref="SignedUpTo"/> : signup-date range (inclusive)
///   - <see cref="SignupSource"/>   : how the user signed up (<c>landing</c> / <c>invited</c> /
///     <c>referral</c> / <c>organic</c>, or a partner code)
///   - <see cref="SignupCampaign"/> : the campaign / promo / referrer code that drove a signup —
///     paired with <see cref="SignupSource"/>
///   - <see cref="UsedChannels"/>   : the user has a sent message on ANY of these channels
///     (<c>in_app</c> / <c>email</c> / <c>sms</c> / <c>notification</c>)
///   - <see cref="Place"/>          : the user's state / province
/// </summary>
public sealed record AudienceFilter(
    string Source = "accounts",
    IReadOnlyList<string>? PlanCodes = null,
    IReadOnlyList<string>? BillingCycles = null,
    string? Lifecycle = null,
    int? LifecycleDays = null,
    int? InactiveDays = null,
    string? Adoption = null,
    string? Licence = null,
    int? CloudSyncExpiringDays = null,
    DateOnly? SignedUpFrom = null,
    DateOnly? SignedUpTo = null,
    string? SignupSource = null,
    string? SignupCampaign = null,
    IReadOnlyList<string>? UsedChannels = null,
    string? Place = null);

/// <summary>
/// The lifecycle stage codes an account can be filtered by.
/// </summary>
public static class CampaignLifecycle
{
    /// <summary>
    /// These strings are the values AudienceFilter.Lifecycle is compared against, so renaming one
    /// changes which accounts a saved filter selects.
    /// </summary>
    public const string InTrial = "in_trial";
    /// <summary>
    /// A time-windowed stage: the window length comes from AudienceFilter.LifecycleDays rather than
    /// from this code.
    /// </summary>
    public const string TrialEnding = "trial_ending";
    public const string TrialEndedUnpaid = "trial_ended_unpaid";
    public const string PayingActive = "paying_active";
    /// <summary>
    /// Like TrialEnding, this reads its day window from LifecycleDays; the constant itself carries
    /// no number of days.
    /// </summary>
    public const string RenewingSoon = "renewing_soon";
    public const string PaidLapsed = "paid_lapsed";
    /// <summary>
    /// Kept distinct from PaidLapsed, so a filter on one stage does not by itself match accounts
    /// coded with the other.
    /// </summary>
    public const string PaidLapsedLong = "paid_lapsed_long";
    public const string Cancelled = "cancelled";
    /// <summary>
    /// Listed last in All, matching the declaration order above, so both lists stay easy to compare
    /// when a stage is added.
    /// </summary>
    public const string Suspended = "suspended";

    /// <summary>
    /// All lists every stage constant, so a stage added above must also be added here, or anything
    /// enumerating All will never offer or accept it.
    /// </summary>
    public static readonly string[] All =
    {
        InTrial,
        TrialEnding,
        TrialEndedUnpaid,
        PayingActive,
        RenewingSoon,
        PaidLapsed,
        PaidLapsedLong,
        Cancelled,
        Suspended,
    };
}

/// <summary>
/// A member of the account base matching an <see cref="AudienceFilter"/>,
/// carrying the personalisation fields (→ merge tokens).
/// </summary>
public sealed record AudienceMemberDto(
    string Key,
    string? Name,
    string? Email,
    string? Phone,
    string? BusinessName,
    string? PlanName,
    string? Language,
    DateTimeOffset SignedUpAtUtc);
