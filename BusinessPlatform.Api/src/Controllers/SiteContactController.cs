using System.Collections.Generic;
using System.Linq;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// What the site's contact settings hold. The fields are the WhatsApp number, in the international format the
/// wa.me link needs (country code and number, digits only), and how the number is shown on the site. Next come
/// whether the WhatsApp chat is shown and the chat panel's greeting in each interface language. Either greeting
/// may be blank to show none. Then the group's Facebook address, whether the group card is shown, the social
/// networks with their addresses, and the other products the site shows.
/// </summary>
public sealed record SiteContactDto(
    string WhatsAppE164,
    string WhatsAppDisplay,
    bool WhatsAppChatEnabled,
    string WhatsAppGreetingEn,
    string WhatsAppGreetingBn,
    string FacebookGroupUrl,
    bool GroupCardEnabled,
    IReadOnlyList<SocialLinkDto>? Socials = null,
    IReadOnlyList<CompanyProductDto>? Products = null)
{
    /// <summary>The application setting key the contact settings are stored under.</summary>
    public const string SettingKey = "site.contact";

    /// <summary>The contact settings the site ships with.</summary>
    public static readonly SiteContactDto Default = new(
        WhatsAppE164: "8801700000000",
        WhatsAppDisplay: "+880 1700 000000",
        WhatsAppChatEnabled: true,
        WhatsAppGreetingEn: "Hi Cytanex, I need help with…",
        WhatsAppGreetingBn: "হ্যালো বিজনেসি, আমার একটু সাহায্য দরকার…",
        FacebookGroupUrl: null,
        GroupCardEnabled: true,
        Socials: SocialLinkDto.Defaults);

    /// <summary>
    /// The pattern needs 8 to 15 digits, with a first digit from 1 to 9. There is no plus sign and
    /// no separators.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex E164 = new(@"^[1-9]\d{7,14}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The first problem with these values, or null when there is none. The number is required and must have the
    /// right shape. A group link, when one is given, must be an https address on facebook.com. At most
    /// <see cref="CompanyProductDto.MaxProducts"/> products are allowed, and each social link and product must
    /// pass its own check.
    /// </summary>
    public string? Validate()
    {
        if (!E164.IsMatch(WhatsAppE164))
            return "WhatsApp number: country code and number, digits only (e.g. 8801700000000).";
        if (string.IsNullOrWhiteSpace(WhatsAppDisplay))
            return "Enter how the number is shown (e.g. +880 1700 000000).";
        // An empty or null link skips the check. The host must be facebook.com itself or end in
        // ".facebook.com", so a host like notfacebook.com is refused.
        if (FacebookGroupUrl is { Length: > 0 } link && !(System.Uri.TryCreate(link, System.UriKind.Absolute, out var uri)
            && uri.Scheme == System.Uri.UriSchemeHttps
            && (uri.Host.Equals("facebook.com", System.StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".facebook.com", System.StringComparison.OrdinalIgnoreCase))))
            return "The group link must be an https://facebook.com/groups/… address.";
        // A null product list counts as zero products.
        if ((Products?.Count ?? 0) > CompanyProductDto.MaxProducts)
            return $"Show at most {CompanyProductDto.MaxProducts} other products.";
        // Social links are checked before products, and only the first message found is returned.
        // A null list of either kind adds nothing.
        return (Socials?.Select(s => s.Validate()) ?? [])
            .Concat((Products ?? []).Select(p => p.Validate()))
            .FirstOrDefault(e => e is not null);
    }

    /// <summary>
    /// The same settings in their stored shape. The number keeps only its digits, and the texts are trimmed, with
    /// blank ones becoming none. The social list is completed, and each product is normalized.
    /// </summary>
    public SiteContactDto Normalized()
    {
        // Spaces, the plus sign and dashes are dropped. For example, "+880 1700 000000" becomes
        // "8801700000000".
        var digits = new string(WhatsAppE164.Where(char.IsDigit).ToArray());
        // A Bangladesh mobile written with the national zero (11 digits) gets the country code 88 in front.
        if (digits.StartsWith('0') && digits.Length == 11) digits = "88" + digits;
        return this with
        {
            WhatsAppE164 = digits,
            WhatsAppDisplay = WhatsAppDisplay.Trim(),
            WhatsAppGreetingEn = Blank(WhatsAppGreetingEn),
            WhatsAppGreetingBn = Blank(WhatsAppGreetingBn),
            FacebookGroupUrl = Blank(FacebookGroupUrl),
            Socials = SocialLinkDto.Complete(Socials),
            Products = (Products ?? []).Select(p => p.Normalized()).ToList(),
        };
    }

    /// <summary>
    /// Whitespace-only text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? Blank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>
/// A social network's profile link and whether the site shows it. The known networks, in order, are Facebook,
/// YouTube, Instagram, TikTok, LinkedIn and X. Each has a default address, an on or off default, and the hosts
/// its links may use.
/// </summary>
public sealed record SocialLinkDto(string Network, string? Url, bool Enabled)
{
    /// <summary>
    /// This order is the order Complete returns. The first host of each network is the one named in
    /// the error message.
    /// </summary>
    private static readonly (string Network, string Url, bool Enabled, string[] Hosts)[] Known =
    [
        ("facebook", "https://www.facebook.com/Cytanex/", true, ["facebook.com", "fb.com"]),
        ("youtube", "https://www.youtube.com/@cytanex", true, ["youtube.com", "youtu.be"]),
        ("instagram", "https://www.instagram.com/cytanex/", true, ["instagram.com"]),
        ("tiktok", "https://www.tiktok.com/@cytanex", true, ["tiktok.com"]),
        ("linkedin", "https://www.linkedin.com/company/cytanex/", true, ["linkedin.com"]),
        ("x", "https://x.com/cytanex", false, ["x.com", "twitter.com"]),
    ];

    /// <summary>The known networks with their default addresses and on/off defaults.</summary>
    public static readonly IReadOnlyList<SocialLinkDto> Defaults =
        Known.Select(k => new SocialLinkDto(k.Network, k.Url, k.Enabled)).ToArray();

    /// <summary>
    /// Why the link is refused, or null when it is accepted. The network must be a known one. A link that is
    /// given must be an https address on one of the network's hosts. A network without a link must be switched off.
    /// </summary>
    public string? Validate()
    {
        // When no network matches, FirstOrDefault returns the default tuple, whose Network is
        // null. The next check relies on that.
        var known = Known.FirstOrDefault(k => k.Network == Network);
        if (known.Network is null)
            return "Unknown social network '" + Network + "'.";
        // A network may have no link only while it is switched off.
        if (Url is null)
            return Enabled ? "Enter the " + Network + " link, or switch it off." : null;
        if (!(System.Uri.TryCreate(Url, System.UriKind.Absolute, out var uri)
            && uri.Scheme == System.Uri.UriSchemeHttps
            && known.Hosts.Any(h => uri.Host.Equals(h, System.StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + h, System.StringComparison.OrdinalIgnoreCase))))
            return $"The {Network} link must be an https:// address on {known.Hosts[0]}.";
        return null;
    }

    /// <summary>
    /// All known networks in their fixed order. Each network takes its stored row, matched by name, with a blank
    /// URL read as none. A network with no stored row gets its default address, and is switched on only when
    /// nothing is stored at all and the network is on by default.
    /// </summary>
    public static IReadOnlyList<SocialLinkDto> Complete(IReadOnlyList<SocialLinkDto>? stored) =>
        Known.Select(k =>
        {
            // Names are matched here ignoring case, so a stored "Facebook" row fills the
            // "facebook" slot. The output always uses the name from Known.
            var row = stored?.FirstOrDefault(x => string.Equals(x.Network, k.Network, System.StringComparison.OrdinalIgnoreCase));
            // Once any social list is stored, a network missing from it comes back switched off.
            // So a network added to Known is switched on by default only for sites that have never
            // saved their social links.
            if (row is null) return new SocialLinkDto(k.Network, k.Url, Enabled: stored is null && k.Enabled);
            var url = string.IsNullOrWhiteSpace(row.Url) ? null : row.Url.Trim();
            return new SocialLinkDto(k.Network, url, row.Enabled);
        }).ToArray();
}

/// <summary>
/// Another product the site shows. It has a name and a secure address, plus an optional logo address and a
/// short description in each interface language. A flag says whether it is shown.
/// </summary>
public sealed record CompanyProductDto(
    string Name,
    string Url,
    string? LogoUrl,
    string? DescriptionEn,
    string? DescriptionBn,
    bool Enabled)
{
    /// <summary>
    /// This is the upper limit on the product count, and it is enforced in SiteContactDto.Validate.
    /// </summary>
    public const int MaxProducts = 8;
    private const int MaxDescription = 110;

    /// <summary>
    /// Only an absolute https address passes. Relative paths and http are refused, and any host is
    /// allowed.
    /// </summary>
    private static bool IsHttps(string url) =>
        System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) && u.Scheme == System.Uri.UriSchemeHttps;

    public string? Validate()
    {
        // The 40-character limit applies to the name as given, before trimming, and counts UTF-16
        // characters.
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 40)
            return "A product name is required, up to 40 letters.";
        if (!IsHttps(Url))
            return Name + ": the link must be an https:// address.";
        // An empty logo counts as no logo and is not checked.
        if (LogoUrl is { Length: > 0 } logo && !IsHttps(logo))
            return Name + ": the logo must be an https:// address.";
        // Each language is limited on its own, and exactly 110 characters is still accepted. A
        // null description counts as zero.
        if ((DescriptionEn?.Length ?? 0) > MaxDescription || (DescriptionBn?.Length ?? 0) > MaxDescription)
            return $"{Name}: keep the description under {MaxDescription} letters.";
        return null;
    }

    /// <summary>
    /// A null name or link becomes an empty string, and the optional texts become null when blank.
    /// The Enabled flag is kept as it is.
    /// </summary>
    public CompanyProductDto Normalized() => this with
    {
        Name = (Name ?? "").Trim(),
        Url = (Url ?? "").Trim(),
        LogoUrl = string.IsNullOrWhiteSpace(LogoUrl) ? null : LogoUrl.Trim(),
        DescriptionEn = string.IsNullOrWhiteSpace(DescriptionEn) ? null : DescriptionEn.Trim(),
        DescriptionBn = string.IsNullOrWhiteSpace(DescriptionBn) ? null : DescriptionBn.Trim(),
    };
}
