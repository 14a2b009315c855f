namespace BusinessPlatform.Application.Messaging;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The outreach engine's fixed vocabulary — segments, templates, limits.
///
/// Segments and templates are code on purpose. They are small, they ship
/// with their own tests, and a written template has to go through review
/// like any other changed sentence in the product.
///
/// Guardrails live here too: the batch limit and the repeat window.
/// </summary>
public static class OutreachCatalog
{
    // ---- Segments

    public const string SegmentNoBusiness = "no_business";
    /// <summary>
    /// These strings are the lookup keys for FindSegment and the values StageOf returns. Renaming
    /// one changes which catalogue entry it matches.
    /// </summary>
    public const string SegmentNoProducts = "no_products";
    public const string SegmentNoSales = "no_sales";
    public const string SegmentIdle = "idle_30d";
    public const string SegmentPaidNotUsing = "paid_no_use";
    public const string SegmentTrialEnding = "trial_ending";
    public const string SegmentTrialEnded = "trial_ended";
    /// <summary>
    /// StageOf never returns this key, so it only applies when chosen directly, and its suggested
    /// template is the free-form one.
    /// </summary>
    public const string SegmentAll = "all_owners";

    // ---- Templates

    public const string TemplateGettingStarted = "OutreachGettingStarted";
    /// <summary>
    /// Each segment's RecommendedTemplate must equal one of these keys, or FindTemplate finds
    /// nothing for it.
    /// </summary>
    public const string TemplateAddProducts = "OutreachAddProducts";
    public const string TemplateFirstSale = "OutreachFirstSale";
    public const string TemplateWeMissYou = "OutreachWeMissYou";
    public const string TemplatePaidNotUsing = "OutreachPaidNotUsing";
    public const string TemplateTrialEnding = "OutreachTrialEnding";
    public const string TemplateTrialEnded = "OutreachTrialEnded";
    /// <summary>
    /// This is the only template with both NeedsSubject and NeedsMessage set. Every other template
    /// supplies its own subject and text.
    /// </summary>
    public const string TemplateCustom = "OutreachCustom";
    public const string TemplateWelcomeHelp = "OutreachWelcomeHelp";

    /// <summary>
    /// How long after signup someone still counts as 'new', and so
    /// eligible for the welcome send.
    /// </summary>
    public const int WelcomeWindowDays = 14;

    /// <summary>
    /// Days before the same owner may be contacted in the same
    /// category again.
    /// </summary>
    public const int RepeatGuardDays = 7;

    /// <summary>The most recipients one send may have.</summary>
    public const int MaxRecipientsPerSend = 300;

    /// <summary>
    /// These are stages, not segments, so FindSegment finds nothing for them and
    /// RecommendedTemplateFor returns null. StageOf can return "active" but never "staff".
    /// </summary>
    public const string StageActive = "active";
    public const string StageStaff = "staff";

    /// <summary>
    /// Where a shop sits in its own onboarding, collapsed to the handful of
    /// states that behave differently when contacted.
    /// </summary>
    public static string StageOf(
        bool hasBusiness, int products, int salesDocs, int salesDocs30d)
    {
        // The checks run in onboarding order and the first gap wins. For example, no products and
        // no sales gives no_products, so a shop lands in exactly one stage.
        if (!hasBusiness) return SegmentNoBusiness;
        if (products == 0) return SegmentNoProducts;
        if (salesDocs == 0) return SegmentNoSales;
        // A shop with sales but none in the last 30 days is idle. Any nonzero recent count,
        // negative included, counts as active.
        return salesDocs30d != 0 ? StageActive : SegmentIdle;
    }

    /// <summary>The usual first move once someone is in a given place.</summary>
    public static string? RecommendedTemplateFor(string stage) =>
        FindSegment(stage)?.RecommendedTemplate;

    /// <summary>
    /// Matching is ordinal, so case and spelling must agree exactly. A null key returns null
    /// instead of throwing, and if two entries share a key the first one in the list wins.
    /// </summary>
    public static OutreachTemplateDto? FindTemplate(string key) =>
        key is null ? null : Templates.FirstOrDefault(t =>
            string.Equals(t.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Uses the same ordinal, first-match, null-tolerant lookup as FindTemplate. A stage key that
    /// is not a segment gives null.
    /// </summary>
    public static OutreachSegmentDto? FindSegment(string key) =>
        key is null ? null : Segments.FirstOrDefault(s =>
            string.Equals(s.Key, key, StringComparison.Ordinal));

    // ---- Templates

    public static readonly IReadOnlyList<OutreachTemplateDto> Templates = new[]
    {
        new OutreachTemplateDto(TemplateGettingStarted, "Getting started",
            "Signed up but never created a shop — offers to set it up with them.", false, false),
        new OutreachTemplateDto(TemplateAddProducts, "Add your products",
            "Shop created, catalogue still empty — offers to load their list for them.", false, false),
        new OutreachTemplateDto(TemplateFirstSale, "Make the first sale",
            "Products are in but nothing has been billed yet.", false, false),
        new OutreachTemplateDto(TemplateWeMissYou, "We miss you",
            "Was trading, then went quiet — asks what got in the way.", false, false),
        new OutreachTemplateDto(TemplatePaidNotUsing, "Paid but not using",
            "Paying for a plan they are barely using — offers a free setup session.", false, false),
        new OutreachTemplateDto(TemplateTrialEnding, "Trial ending",
            "Trial ends within two days, no plan paid — the offer, the guarantee and the 6-month term.", false, false),
        new OutreachTemplateDto(TemplateTrialEnded, "Trial ended",
            "Trial is over without a payment — their data is kept, and we offer to set them up.", false, false),
        new OutreachTemplateDto(TemplateWelcomeHelp, "Welcome, we'll set you up",
            "Shop just set up — hello by name, we load their product list for them, and a free one-to-one session.", false, false),
        new OutreachTemplateDto(TemplateCustom, "Write my own",
            "Anything else. Your subject, your words, our brand and help card.", true, true),
    };

    // ---- Segments

    public static readonly IReadOnlyList<OutreachSegmentDto> Segments = new[]
    {
        new OutreachSegmentDto(SegmentNoBusiness, "Never set up a shop",
            "Registered, but no business was ever created. Nothing to use yet.",
            TemplateGettingStarted, 0),
        new OutreachSegmentDto(SegmentNoProducts, "No products yet",
            "A shop exists but the catalogue is empty, so nothing can be billed.",
            TemplateAddProducts, 0),
        new OutreachSegmentDto(SegmentNoSales, "Never made a sale",
            "Products are loaded but not one invoice has been raised.",
            TemplateFirstSale, 0),
        new OutreachSegmentDto(SegmentIdle, "Gone quiet",
            "Was billing, then stopped — nothing in the last 30 days.",
            TemplateWeMissYou, 0),
        new OutreachSegmentDto(SegmentPaidNotUsing, "Paying, not using",
            "On a paid plan with almost no activity this month. The most expensive silence there is.",
            TemplatePaidNotUsing, 0),
        new OutreachSegmentDto(SegmentTrialEnding, "Trial ending soon",
            "Trial runs out within a week and they have not chosen a plan.",
            TemplateTrialEnding, 0),
        new OutreachSegmentDto(SegmentTrialEnded, "Trial ended, never paid",
            "The trial ran out in the last two weeks and no payment has been made.",
            TemplateTrialEnded, 0),
        new OutreachSegmentDto(SegmentAll, "Every shop owner",
            "Everyone who owns at least one business. Use sparingly.",
            TemplateCustom, 0),
    };
}

/// <summary>
/// The switches the owner flips on the outreach page, and the daily cap
/// on marketing sends.
/// </summary>
public sealed record OutreachAutomationInput(
    bool? LifecycleEmail = default,
    bool? LifecycleSms = default,
    bool? CampaignEmail = default,
    bool? CampaignSms = default,
    int? MarketingDailyCap = default);

/// <summary>
/// Automatic sends counted over a number of days.
/// </summary>
public sealed record OutreachAutomationUsage(
    int Days,
    int AutoEmails,
    int AutoSms,
    int PlatformSms,
    int PlatformSmsSegments);

public sealed record OutreachAutomationDto(
    OutreachAutomationSwitches Switches,
    bool LifecycleRunning,
    OutreachAutomationUsage Usage);

/// <summary>
/// The two flags say which fields the sender has to fill in before this template can be sent.
/// </summary>
public sealed record OutreachTemplateDto(
    string Key,
    string Name,
    string Purpose,
    bool NeedsSubject,
    bool NeedsMessage);

/// <summary>
/// Every catalogue entry is built with Count 0, so any count shown to the owner must be supplied
/// outside this list.
/// </summary>
public sealed record OutreachSegmentDto(
    string Key,
    string Label,
    string Description,
    string RecommendedTemplate,
    int Count);
