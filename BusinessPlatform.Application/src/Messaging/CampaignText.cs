namespace BusinessPlatform.Application.Messaging;

using System.Globalization;

/// <summary>
/// Automated retention messages (SaaS → shop owner on WhatsApp).
///
/// Pure placeholder filling + shared date/script formatting. Everything
/// here is deterministic so the template fill can be unit-tested without
/// a database or the worker.
/// </summary>
public static class CampaignText
{
    private const string NoName = "there";
    private const string NoNameBn = "গ্রাহক";

    /// <summary>Fields a campaign's {placeholders} can be bound to.</summary>
    public sealed record Vars(
        string? Shop = null,
        string? Plan = null,
        string? TrialEnd = null,
        int? DaysInactive = null);

    /// <summary>
    /// Fill a template's placeholders. <paramref name="fullName"/> is the
    /// recipient's stored name; we use just the first name and fall back
    /// to a neutral token when it's empty or looks like an email.
    /// </summary>
    public static string Fill(string template, string? fullName, Vars vars,
                              string language, string renewLink)
    {
        // Only the exact code "bn" selects Bangla; anything else, including "BN", falls back to
        // English.
        var bn = language == "bn";
        // Every value is substituted bare, without typographic quotes: on a
        // WhatsApp client such marks may render as missing glyphs. Emphasise
        // in the template text around the {placeholder} if it ever needs it.
        var shop = string.IsNullOrWhiteSpace(vars.Shop) ? (bn ? "আপনার দোকান" : "your shop") : vars.Shop!.Trim();
        var plan = string.IsNullOrWhiteSpace(vars.Plan) ? (bn ? "আপনার" : "your") : vars.Plan!.Trim();
        // Used as given, with no trimming; callers pass an already formatted date.
        var trialEnd = string.IsNullOrWhiteSpace(vars.TrialEnd) ? (bn ? "শিগগিরই" : "soon") : vars.TrialEnd!;
        // Invariant culture keeps ASCII digits, which the Bangla step below depends on; 12 becomes
        // "১২".
        var days = (vars.DaysInactive.HasValue ? vars.DaysInactive.Value.ToString(CultureInfo.InvariantCulture) : (bn ? "কয়েক" : "a few"));
        if (bn) days = BanglaDigits(days);

        // Replacements run in sequence, so a value containing a later token gets filled too: a
        // shop named "{plan}" would become the plan text. Unknown tokens remain literally.
        return template
            .Replace("{name}", FirstName(fullName, bn), StringComparison.Ordinal)
            .Replace("{shop}", shop, StringComparison.Ordinal)
            .Replace("{plan}", plan, StringComparison.Ordinal)
            .Replace("{trialEnd}", trialEnd, StringComparison.Ordinal)
            .Replace("{renewLink}", renewLink, StringComparison.Ordinal)
            .Replace("{daysInactive}", days, StringComparison.Ordinal);
    }

    /// <summary>Human date (Asia/Dhaka) in the shop's language.</summary>
    public static string FormatDate(DateTimeOffset utc, string language)
    {
        // Convert before reading Day/Month/Year, or an evening-UTC instant would show the previous
        // Dhaka date.
        var d = utc.ToOffset(CampaignRules.Dhaka);
        if (language != "bn")
            return d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

        // Bangla calendar names + Bangla digits (what a BD shop owner reads).
        var months = new[] { "জানুয়ারি","ফেব্রুয়ারি","মার্চ","এপ্রিল","মে","জুন",
                             "জুলাই","আগস্ট","সেপ্টেম্বর","অক্টোবর","নভেম্বর","ডিসেম্বর" };
        // Month is 1–12, so the index is 0–11.
        return BanglaDigits($"{d.Day}") + " " + months[d.Month - 1] + " " + BanglaDigits($"{d.Year}");
    }

    public static string BanglaDigits(string s) => string.Create(s.Length, s, (span, src) =>
    {
        for (var i = 0; i < src.Length; i++)
            span[i] = src[i] is >= '0' and <= '9' ? (char)('০' + (src[i] - '0')) : src[i];
    });

    /// <summary>
    /// First name for a greeting. Returns the neutral token when there is
    /// no real name ("Hi there / গ্রাহক").
    /// </summary>
    public static string FirstName(string? name, bool bn)
    {
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return bn ? NoNameBn : NoName;
        // An email used as the display name — never greet
        // "Hi someone@example.com".
        if (trimmed.Contains('@')) return bn ? NoNameBn : NoName;
        // Only spaces split; a name with tabs or other whitespace is returned as one token.
        var first = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // Covers the case where nothing survives the split.
        return string.IsNullOrEmpty(first) ? (bn ? NoNameBn : NoName) : first;
    }
}
