namespace BusinessPlatform.Application.Public;

/// <summary>Tenant-owner view of the public-links settings.</summary>
/// <param name="HeroImageUrl">Custom hero background URL; NULL = theme
/// default.</param>
/// <param name="HeroTitle">Custom hero headline; NULL = brand name.</param>
/// <param name="ThemeFont">Preset key ("system" / "serif" / "mono" /
/// "rounded"); NULL = per-store theme picks.</param>
/// <param name="CardStyle">Flat-list card corner shape ("rounded" /
/// "sharp" / "soft"); NULL = rounded.</param>
/// <param name="BrandColor">Optional CSS colour override (hex); NULL
/// = theme default applies.</param>
/// <param name="Discoverable">Whether paying-tenant storefronts may
/// feature this store on the next-gen Explore page.</param>
/// <param name="District/Thana/Area/AddressLine">Optional store
/// location for Explore discovery filtering — district-first hierarchy;
/// outlet-level so a multi-outlet tenant can tag each
/// branch.</param>
public sealed record PublicLinksSettingsDto(
    string? Slug,
    bool DueCheck,
    bool WarrantyCheck,
    bool StoreEnabled,
    bool StoreOrdering,
    string? StoreHeadline,
    int StoreProductCount = 0,
    string? HeroImageUrl = null,
    string? HeroTitle = null,
    string? ThemeFont = null,
    string? CardStyle = null,
    string? BrandColor = null,
    bool Discoverable = false,
    string? District = null,
    string? Thana = null,
    string? Area = null,
    string? AddressLine = null);

/// <summary>One row in the tenant's store-products management grid.</summary>
public sealed record StoreProductRow(
    Guid Id,
    string Name,
    decimal Price,
    string? ImageUrl,
    bool ShowInStore,
    bool IsActive,
    // True when the product has variants, so the admin
    // store grid can mark it "Has variants".
    bool HasVariants = false,
    // True when the product is a combo, so the admin store
    // grid can mark it "Combo".
    bool IsCombo = false);

/// <summary>Command for the admin's "List in my store" toggle on the grid.</summary>
public sealed record SetStoreVisibility(IReadOnlyList<Guid> ProductIds, bool Visible);
