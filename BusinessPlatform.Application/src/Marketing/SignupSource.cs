using System;
using System.Linq;

namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Pure read-time attribution: normalize the raw traffic inputs into a canonical
/// signup (source, medium).
/// </summary>
public static class SignupSource
{
    /// <summary>Fallback channel when nothing identified the visit.</summary>
    public const string Direct = "direct";

    /// <summary>
    /// Map raw (source, medium, click-id) to canonical attribution.
    /// Priority: affiliate flag > source host > referrer host > click-id > direct.
    /// The source host is a signal ONLY if it is not the site's own domain; an "own"
    /// source defers to the referrer.
    /// </summary>
    public static (string Source, string Medium) Normalize(
        string? source, string? medium, string? clickType = null, string? referrer = null, bool viaAffiliate = false)
    {
        // The affiliate flag wins over every other input, including ad click ids and paid media.
        if (viaAffiliate) return ("affiliate", "affiliate");

        // Source is lowercased and trimmed here but still goes through Host, so a full URL as
        // source works.
        var rawSource = Clean(source);
        // Medium defaults to empty so the switch below falls through to referral rather than
        // failing on null.
        var rawMedium = Clean(medium) ?? "";

        // 1. Ad-click id is authoritative for PAID, even when the source/UTM was stripped.
        var paid = clickType is "gclid" or "wbraid" or "gbraid" or "fbclid" or "ttclid" or "msclkid"
                   || IsPaidMedium(rawMedium);

        // 2. Source host (own hosts are not a signal), then the referrer host.
        var sourceHost = Signal(Host(rawSource)) ?? Signal(Host(referrer));
        // A recognised host beats the click id, so a gclid visit referred from facebook.com is
        // credited to facebook, with medium paid.
        var canonical = sourceHost is not null
            ? Canonical(sourceHost)
            : clickType switch
            {
                "gclid" or "wbraid" or "gbraid" => "google",
                "fbclid" => "facebook",
                "ttclid" => "tiktok",
                "msclkid" => "bing",
                _ => null,
            };
        // An unrecognised but real host (say "blog.example.org") becomes its own source and lands
        // in referral below.
        canonical ??= sourceHost;

        // Truly no traffic signal at all.
        if (canonical is null) return (Direct, "none");
        // Affiliate names reached through the source host get the same fixed pair as the affiliate
        // flag.
        if (canonical == "affiliate") return ("affiliate", "affiliate");
        // An explicit direct source stays direct.
        if (canonical == Direct) return (Direct, paid ? "paid" : "none");

        // AI is its own bucket regardless of paid tagging.
        if (IsAi(canonical)) return (canonical, "ai");

        // Paid outranks every other bucket except AI and direct, and the raw medium is only read
        // when the host matched no known channel.
        var med = paid ? "paid"
            : canonical == "email" ? "email"
            : IsSearch(canonical) ? "organic"
            : IsSocial(canonical) ? "social"
            : rawMedium switch
            {
                "organic" => "organic",
                "social" or "social-network" or "sm" => "social",
                "email" => "email",
                _ => "referral",
            };
        return (canonical, med);
    }

    private static string? Clean(string? v)
        => string.IsNullOrWhiteSpace(v) ? null : v.Trim().ToLowerInvariant();

    /// <summary>Reduce "scheme://host/path" or "host/path" to the bare lowercase hostname.</summary>
    private static string? Host(string? v)
    {
        var s = Clean(v);
        // Analytics placeholders for an empty source count as no host, so a later signal can still
        // decide.
        if (s is null or "(direct)" or "(none)" or "none" or "(not set)" or "null") return null;
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        // Text before "://" is dropped so both URLs and bare hosts reduce to the same value.
        if (scheme >= 0) s = s[(scheme + 3)..];
        // Cutting at ':' also drops a port, e.g. "host:8080/path" becomes "host".
        var cut = s.IndexOfAny(['/', '?', '#', ':']);
        if (cut >= 0) s = s[..cut];
        return s.Length == 0 ? null : s;
    }

    /// <summary>Own-domain / bare-TLD hosts are not channel signals.</summary>
    private static string? Signal(string? host)
    {
        // Fragments like "com" or "www" from malformed tags would otherwise be taken for referral
        // domains.
        if (host is null || host is "com" or "www" or "net" or "org" or "android-app" or "localhost") return null;
        // Subdomains of the site's own host are excluded too, so internal navigation defers to the
        // referrer.
        foreach (var own in OwnHosts)
            if (host == own || host.EndsWith("." + own, StringComparison.Ordinal)) return null;
        return host;
    }

    private static bool IsPaidMedium(string m) => m is "cpc" or "cpm" or "ppc" or "ads" or "paid" or "paid_social"
        or "paid_search" or "paid-social" or "paidsocial" or "paidsearch" or "display" or "ad";

    // AI search / assistant surfaces -> their own bucket.
    private static readonly (string Sub, string Canonical)[] Ai =
    [
        ("chatgpt", "chatgpt.com"), ("openai", "chatgpt.com"), ("perplexity", "perplexity.ai"),
        ("claude", "claude.ai"), ("gemini", "gemini.google.com"), ("copilot", "copilot.microsoft.com"),
    ];

    /// <summary>
    /// Matches only canonical AI hosts, which is why Canonical maps every AI alias to one of them.
    /// </summary>
    private static bool IsAi(string c) => Ai.Any(a => a.Canonical == c);

    private static bool IsSearch(string c) => c is "google" or "bing" or "duckduckgo" or "yahoo" or "yandex" or "baidu";

    private static bool IsSocial(string c) => c is "facebook" or "whatsapp" or "linkedin" or "telegram"
        or "instagram" or "messenger" or "pinterest" or "youtube" or "tiktok" or "reddit" or "x";

    /// <summary>
    /// Map a bare host to a canonical channel, else null (treated as a referral domain).
    /// Affiliate is ONLY an explicit affiliate source name.
    /// </summary>
    private static string? Canonical(string s)
    {
        // The mail app is not web traffic; fold it into the email channel.
        if (s == "com.google.android.gm" || s.StartsWith("com.google.android.gm.", StringComparison.Ordinal)) return "email";
        // Android app ids (package names) are not referrer hosts.
        if (s.StartsWith("com.google.", StringComparison.Ordinal)) return "google";
        // Android package ids arrive as hosts; their prefixes are checked before sub-host
        // stripping alters them.
        if (s.StartsWith("com.facebook.", StringComparison.Ordinal)) return "facebook";
        if (s.StartsWith("com.instagram.", StringComparison.Ordinal)) return "instagram";
        if (s.StartsWith("com.whatsapp", StringComparison.Ordinal)) return "whatsapp";
        if (s.StartsWith("com.linkedin.", StringComparison.Ordinal)) return "linkedin";
        // The assistant app maps to the same canonical host as its website so IsAi recognises it.
        if (s.StartsWith("com.openai.", StringComparison.Ordinal)) return "chatgpt.com";
        // Telegram native app.
        if (s == "org.telegram.messenger" || s.StartsWith("org.telegram.", StringComparison.Ordinal)) return "telegram";

        // Strip a leading mobile/web sub-host so "l.facebook.com" -> "facebook.com".
        foreach (var sub in new[] { "www.", "m.", "l.", "lm.", "mobile.", "web.", "touch.", "out.", "mbasic.", "free.", "business." })
            if (s.StartsWith(sub, StringComparison.Ordinal)) s = s[sub.Length..];

        // AI matching runs before the switch so a host like "gemini.google.com" is not folded into
        // google.
        foreach (var ai in Ai)
            if (s == ai.Sub || s.StartsWith(ai.Sub + ".", StringComparison.Ordinal)
                || s == ai.Canonical || s.EndsWith("." + ai.Canonical, StringComparison.Ordinal))
                return ai.Canonical;

        // Cases run in order and a more specific alias must come before any broader pattern that
        // would catch it.
        switch (s)
        {
            // Meta / Facebook (company, brand, tracking aliases).
            case "fb" or "facebook" or "meta" or "fb.com" or "fb.me":
            // "facebook." catches country domains such as "facebook.co.uk" after sub-host
            // stripping.
            case var f when f.StartsWith("facebook.", StringComparison.Ordinal) || f.EndsWith(".facebook.com", StringComparison.Ordinal):
                return "facebook";
            case "messenger" or "messenger.com":
            // Messenger traffic is grouped under facebook, not under the separate messenger value
            // IsSocial lists.
            case var m when m.StartsWith("messenger.", StringComparison.Ordinal):
                return "facebook";

            // Instagram
            case "ig" or "instagram":
            case var i when i.StartsWith("instagram.", StringComparison.Ordinal):
                return "instagram";

            // Google
            case "google" or "googleads" or "google_ads" or "adwords":
            // Ad-network hosts are counted as google, so they become organic unless paid is
            // signalled elsewhere.
            case var g when g.StartsWith("google.", StringComparison.Ordinal) || g.EndsWith(".google.com", StringComparison.Ordinal)
                || g == "googlesyndication.com" || g == "googleadservices.com":
                return "google";

            // Other search engines.
            case "bing":
            case var bg when bg.StartsWith("bing.", StringComparison.Ordinal):
                return "bing";
            case "duckduckgo":
            case var dk when dk.StartsWith("duckduckgo.", StringComparison.Ordinal):
                return "duckduckgo";
            case "yahoo":
            case var y when y.StartsWith("yahoo.", StringComparison.Ordinal) || y.EndsWith(".yahoo.com", StringComparison.Ordinal):
                return "yahoo";
            case "yandex":
            case var yx when yx.StartsWith("yandex.", StringComparison.Ordinal):
                return "yandex";

            // YouTube (company / brand / paid "yt" alias).
            case "youtube" or "yt" or "youtu.be":
            case var y when y.StartsWith("youtube.", StringComparison.Ordinal):
                return "youtube";

            // TikTok
            case "tiktok" or "tt":
            case var t when t.StartsWith("tiktok.", StringComparison.Ordinal) || t.EndsWith(".tiktok.com", StringComparison.Ordinal):
                return "tiktok";

            // WhatsApp
            case "whatsapp" or "wa" or "wa.me" or "whats":
            case var w when w.StartsWith("whatsapp.", StringComparison.Ordinal) || w.EndsWith(".whatsapp.com", StringComparison.Ordinal):
                return "whatsapp";

            // LinkedIn
            case "linkedin" or "lnkd.in":
            case var l when l.StartsWith("linkedin.", StringComparison.Ordinal):
                return "linkedin";

            // X (formerly Twitter)
            case "twitter" or "t.co" or "x" or "x.com":
            case var x when x.StartsWith("twitter.", StringComparison.Ordinal):
                return "x";

            // Email clients / providers.
            case "email" or "brevo" or "e-mail" or "mail" or "newsletter" or "sendinblue" or "mailchimp":
            // Only "mail." prefixed hosts count as email; other webmail domains fall to referral.
            case var mm when mm.StartsWith("mail.", StringComparison.Ordinal):
                return "email";

            // Explicit affiliate source names only.
            case "affiliate" or "partner" or "ref" or "referral-program":
                // "ref" is treated as an explicit affiliate name, not a generic referral.
                return "affiliate";

            // An explicit direct source returns direct, whereas a null result means an unknown
            // referral domain.
            case Direct or "(direct)":
                // Explicit direct source.
                return Direct;

            // Null here lets the caller keep the raw host as the source.
            default:
                // AI is checked earlier.
                return null;
        }
    }

    /// <summary>
    /// Own-site hosts compared exactly or as a dot-separated suffix by Signal.
    /// </summary>
    private static readonly string[] OwnHosts = ["cytanex.com"];
}
