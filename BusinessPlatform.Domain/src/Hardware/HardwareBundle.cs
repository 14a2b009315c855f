using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Hardware;

/// <summary>
/// Canonical slug constants for
/// <see cref="HardwareBundle.SoftwareKind"/>.
/// </summary>
public static class HardwareSoftwareKinds
{
    /// <summary>
    /// Values stored in HardwareBundle.SoftwareKind when the bundle is software.
    /// </summary>
    public const string Cloud   = "cloud";
    public const string Desktop = "desktop";
    public const string Mobile  = "mobile";
    public const string Combo   = "combo";

    /// <summary>
    /// Unlike HardwareKinds.IsKnown there is no fallback, so unknown values are simply rejected.
    /// </summary>
    public static bool IsKnown(string kind) =>
        kind is Cloud or Desktop or Mobile or Combo;
}

/// <summary>
/// A sellable catalogue unit — either a single PRODUCT or a bundled OFFER.
/// Products and Offers stay logically distinct even though they share one
/// catalogue. Platform-level (not tenant-level): this is the SaaS
/// operator's own supply catalogue, not a consumer's.
/// </summary>
public class HardwareBundle : AuditableEntity
{
    /// <remarks>
    /// The kind detail lives on <see cref="SoftwareKind"/> when Kind = Software.
    /// </remarks>
    public HardwareBundleKind Kind { get; set; }
    /// <summary>
    /// Name and Slug are required; the Bn fields are optional Bangla copies.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? NameBn { get; set; }
    public string Slug { get; set; } = null!;
    public string? Description { get; set; }
    public string? DescriptionBn { get; set; }
    public decimal Price { get; set; }
    public decimal ListPrice { get; set; }
    public List<string> Images { get; set; } = new();
    /// <summary>
    /// Part of Price taken up front, as on HardwareProduct.
    /// </summary>
    public decimal AdvanceAmount { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsPublic { get; set; } = true;

    /// <summary>Nullable string column — holds <see cref="HardwareSoftwareKinds"/> values when <see cref="Kind"/> is <see cref="HardwareBundleKind.Software"/>.</summary>
    public string? SoftwareKind { get; set; }
    /// <summary>FK to a CMS-managed subscription plan when <see cref="Kind"/> is <see cref="HardwareBundleKind.Software"/>; null for hardware bundles.</summary>
    public Guid? PlanId { get; set; }
    /// <summary>Billing period paired with <see cref="PlanId"/> when <see cref="Kind"/> is <see cref="HardwareBundleKind.Software"/>.</summary>
    public BillingCycle? BillingCycle { get; set; }

    /// <summary>
    /// Items list the hardware products an offer contains, with a quantity each.
    /// </summary>
    public List<HardwareBundleItem> Items { get; set; } = new();
}

/// <summary>
/// One product line inside a bundle; the same product appears once with a Quantity rather than
/// repeated.
/// </summary>
public class HardwareBundleItem : EntityBase
{
    public Guid BundleId { get; set; }
    public HardwareBundle Bundle { get; set; } = null!;
    public Guid ProductId { get; set; }
    public HardwareProduct Product { get; set; } = null!;
    /// <summary>
    /// Defaults to 1 unit of the product per bundle.
    /// </summary>
    public int Quantity { get; set; } = 1;
}
