namespace BusinessPlatform.Application.Public;

/// <summary>
/// One shop card on the public discovery surface. Carries only what we need to render
/// the picker — no contact info, no internal IDs, no theming tokens beyond the brand swatch.
/// </summary>
public sealed record PublicShopSummary(
    string Slug,
    string Name,
    string LogoUrl,
    string City,
    string Headline,
    string? District = null,
    string? Thana = null,
    string? Area = null,
    string? HeroImageUrl = null,
    string BrandColor = "",
    bool Ordering = false,
    int ProductCount = 0);
