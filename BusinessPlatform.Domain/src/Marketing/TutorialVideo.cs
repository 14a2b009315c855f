using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// One row of the admin-managed video-tutorials library
/// (<c>marketing_tutorial_videos</c>). Two sources, exactly one of which
/// is set per row:
///   – <see cref="YoutubeId"/>: a public YouTube id → embedded in an iframe,
///   – <see cref="VideoKey"/>: an object key in a private bucket → a
///     playback URL is signed at read time (never a direct link).
/// Playlists travel as a plain string slug. Titles carry both languages;
/// the API picks by the <c>lng</c> cookie.
/// </summary>
public class TutorialVideo : AuditableEntity
{
    /// <summary>
    /// PlaylistSlug groups rows into a playlist; SortOrder orders them inside it.
    /// </summary>
    public string PlaylistSlug { get; set; } = null!;
    /// <summary>
    /// Exactly one of YoutubeId and VideoKey is expected per row; a row with both or neither has no
    /// clear source.
    /// </summary>
    public string? YoutubeId { get; set; }
    public string? VideoKey { get; set; }
    /// <summary>
    /// PosterKey is a storage key like VideoKey, not a URL.
    /// </summary>
    public string? PosterKey { get; set; }
    /// <summary>
    /// Both titles are required because the API picks one per request by the lng cookie.
    /// </summary>
    public string TitleBn { get; set; } = null!;
    public string TitleEn { get; set; } = null!;
    public string? SummaryBn { get; set; }
    public string? SummaryEn { get; set; }
    /// <summary>
    /// Length in whole seconds, e.g. 125 means 2:05.
    /// </summary>
    public int DurationSeconds { get; set; }
    public DateOnly PublishedOn { get; set; }
    /// <summary>
    /// Defaults to true, so a new row is visible unless an admin unpublishes it.
    /// </summary>
    public bool IsPublished { get; set; } = true;
    /// <summary>
    /// Join against tenant feature / page keys. NULL means "no explicit
    /// lesson slot". Set to a known key to surface the row both in the
    /// public library and in the per-feature lesson pill.
    /// </summary>
    public string? LessonKey { get; set; }
    /// <summary>Ordering of the row inside its playlist.</summary>
    public int SortOrder { get; set; }
    /// <summary>
    /// Per-page tags — comma-separated lowercase route fragments (e.g.
    /// "jewellery-sales,dukan-sales"). Surfaced in <c>/tenant/tutorials?page=X</c>
    /// for a "videos that explain this page" filter.
    /// </summary>
    public string? PageTags { get; set; }
    /// <summary>
    /// New-business onboarding flag — when true, the public /get-started
    /// page picks this row up in its curated walkthrough.
    /// </summary>
    public bool ShowOnGettingStarted { get; set; }
    /// <summary>
    /// Explicit ordering inside the getting-started track (1..6 typical).
    /// When non-zero, takes precedence over <see cref="SortOrder"/> for the
    /// /get-started page; library order stays untouched so this is purely
    /// additive.
    /// </summary>
    public int GettingStartedOrder { get; set; }
    /// <summary>
    /// Hero video on the marketing storefront. Independent of
    /// <c>ShowOnGettingStarted</c> because the same row can serve both
    /// audiences (tenant owner getting started AND prospective customer
    /// reading the storefront ad).
    /// </summary>
    public bool IsStorefrontPromo { get; set; }
    /// <summary>
    /// Whether the storefront promo modal should auto-open the video once
    /// per browser when the hero renders. Default off so the public hero
    /// doesn't interrupt; admin opts in for high-leverage tutorials.
    /// </summary>
    public bool PromoAutoplay { get; set; }

    /// <summary>
    /// Where this video is allowed to play as a promo
    /// (<see cref="TutorialVideoPromo"/>). <c>Both</c> covers both storefronts.
    /// </summary>
    public string PromoPlacement { get; set; } = TutorialVideoPromo.Both;
}

/// <summary>
/// The known values of <see cref="TutorialVideo.PromoPlacement"/> — where a
/// video may play (auto-open/load) as a storefront promo. Plain strings, not
/// an enum, to match the text columns used everywhere else in this schema.
/// </summary>
public static class TutorialVideoPromo
{
    /// <summary>Landing page (`landing/index.html`) storefront only.</summary>
    public const string Landing = "landing";
    /// <summary>`/tour` guided-tour storefront only.</summary>
    public const string Tour = "tour";
    /// <summary>Both storefronts (default).</summary>
    public const string Both = "both";
    /// <summary>
    /// Signup page (`signup/index.html`) only — the welcome-back card shown
    /// in place of the signup wizard when a returning visitor already left
    /// their contact, and the backdrop on the wizard's thanks step.
    /// </summary>
    public const string Signup = "signup";

    /// <summary>True when <paramref name="value"/> is one of the known values.</summary>
    public static bool IsKnown(string? value) =>
        value is Landing or Tour or Both or Signup;

    /// <summary>True when a video with this placement should show on the given storefront.</summary>
    public static bool Includes(string? placement, string where) =>
        placement == where || (placement == Both && where is Landing or Tour);
}
