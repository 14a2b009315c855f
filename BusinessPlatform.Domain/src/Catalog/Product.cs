using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Catalog;

/// <summary>Master product row. Base pricing + identifiers; unit-specific pricing and barcodes live on related rows.</summary>
public class Product : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    public string? Sku { get; set; }
    public string? Description { get; set; }
    public Guid CategoryId { get; set; }
    public Guid? BrandId { get; set; }
    public Guid BaseUnitId { get; set; }

    // Optional second measure on the same stock — e.g. fabric sold by metre AND bolt, or a feed
    // sold by kg AND bag.
    public Guid? SecondaryUnitId { get; set; }
    /// <summary>
    /// Base-unit quantity per secondary unit, meaningful only when SecondaryUnitId is set; zero
    /// otherwise.
    /// </summary>
    public decimal SecondaryUnitFactor { get; set; }
    // The secondary measure's own sale rate, as saved.
    public decimal? SecondarySalePrice { get; set; }

    /// <summary>Secondary cost rates, stored as JSON.</summary>
    public string? TradeCostRatesJson { get; set; }
    /// <summary>
    /// Null means no tax preset applies to the product.
    /// </summary>
    public Guid? TaxCodeId { get; set; }

    public decimal MrpPrice { get; set; }
    public decimal SalePrice { get; set; }

    /// <summary>When <see cref="SalePrice"/> was last CHANGED (not just set). Null until the
    /// first change. Variant overrides keep their own clock
    /// (<see cref="ProductVariant.PriceChangedAtUtc"/>).</summary>
    public DateTimeOffset? SalePriceChangedAtUtc { get; set; }
    /// <summary>
    /// Base-unit price for wholesale; MinWholesaleQty sets the quantity where it is meant to apply.
    /// </summary>
    public decimal WholesalePrice { get; set; }

    /// <summary>Optional minimum selling price; null when none is set.</summary>
    public decimal? MinSellPrice { get; set; }

    /// <summary>
    /// CostPrice and LastPurchasePrice are separate figures, so one can change without the other.
    /// </summary>
    public decimal CostPrice { get; set; }
    public decimal LastPurchasePrice { get; set; }
    /// <summary>
    /// Stock level, in base units, at which the product counts as low; variants can override it.
    /// </summary>
    public decimal ReorderLevel { get; set; }
    public decimal MinWholesaleQty { get; set; }
    /// <summary>
    /// Batch, expiry and serial tracking are independent flags; gold pieces rely on serial
    /// tracking.
    /// </summary>
    public bool IsBatchTracked { get; set; }
    public bool TracksExpiry { get; set; }
    public bool IsSerialTracked { get; set; }

    // Gold jewellery: tracked per unique piece (handled via serials); making charge is a line/invoice-time decision, not a saved product price.
    public bool IsGold { get; set; }
    /// <summary>
    /// Karat and making terms apply to gold items; the making charge itself is decided per line or
    /// invoice.
    /// </summary>
    public string? GoldKarat { get; set; }
    public MakingType? MakingType { get; set; }
    public decimal MakingValue { get; set; }

    /// <summary>True when the product has attribute dimensions (size/colour/...). The variants themselves live on <see cref="Variants"/>.</summary>
    public bool HasVariants { get; set; }

    public WarrantyUnit WarrantyUnit { get; set; }
    /// <summary>
    /// Length of the warranty, read in WarrantyUnit; zero means no warranty period.
    /// </summary>
    public int WarrantyDuration { get; set; }

    /// <summary>
    /// What a unit of this product is called on the serial picker's label — a mobile phone has an
    /// <i>IMEI</i>, a rickshaw a chassis.
    /// </summary>
    public string? SerialLabel { get; set; }

    /// <summary>
    /// Label for an optional second serial reference a unit can carry; null when the product
    /// doesn't use one.
    /// </summary>
    public string? Serial2Label { get; set; }

    /// <summary>True for consultations and other non-tangible 'product'-kind items — never stocked, never costed; revenue only.</summary>
    public bool IsService { get; set; }

    /// <summary>True when this row is a sealed pack of units from ANOTHER product: consuming one consumes <see cref="PackSessions"/> units of <see cref="PackCoversProductId"/>.</summary>
    public bool IsPack { get; set; }

    /// <summary>Uses granted per pack; null when NOT a pack.</summary>
    public int? PackSessions { get; set; }

    /// <summary>Pack validity in days from the consuming sale; null = no expiry.</summary>
    public int? PackValidDays { get; set; }

    /// <summary>FK to products.Id. The product a pack covers. Null on every non-pack row.</summary>
    public Guid? PackCoversProductId { get; set; }

    /// <summary>Follow-up reminder after this many days; null = product has no follow-up.</summary>
    public int? FollowUpDays { get; set; }
    /// <summary>
    /// Text shown on the follow-up reminder; relevant only when FollowUpDays is set.
    /// </summary>
    public string? FollowUpLabel { get; set; }

    /// <summary>FK to medicines.Id — the medicine catalogue row this product stands for. Null on every non-medicine product.</summary>
    public Guid? MedicineId { get; set; }

    /// <summary>Shop-floor locator (aisle/shelf, e.g. "CB-41") — answers "where's it on the shelf", not "where's a copy of it".</summary>
    public string? Location { get; set; }

    /// <summary>Fits-to label for the storefront (e.g. "Window AC · 1 ton").</summary>
    public string? Fits { get; set; }

    /// <summary>Storefront category code.</summary>
    public string? ScaleCode { get; set; }

    /// <summary>Website product image; null when unset.</summary>
    public string? ImageUrl { get; set; }

    /// <summary>True when the product is listed on the storefront catalogue; false for internal-only items such as spare parts.</summary>
    public bool ShowInStore { get; set; }
    /// <summary>
    /// Kind classifies the row; IsActive hides it without deleting it.
    /// </summary>
    public ProductKind Kind { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The container product THIS product comes in — a carton, dozen, sack, drum.
    /// </summary>
    public Guid? ContainerProductId { get; set; }

    /// <summary>
    /// True marks the product itself as a container.
    /// See <see cref="ContainerProductId"/>.
    /// </summary>
    public bool IsContainer { get; set; }

    /// <summary>
    /// What EACH unit carries (e.g. a test kit's assay count).
    /// </summary>
    public decimal ContainerValue { get; set; }

    /// <summary>Variants attach to the base product only — sub-SKUs are always based on a base.</summary>
    public ICollection<ProductUnit> Units { get; set; } = [];
    /// <summary>
    /// Units, variants, barcodes and combo lines all hang off this base product.
    /// </summary>
    public ICollection<ProductVariant> Variants { get; set; } = [];
    public ICollection<ProductBarcode> Barcodes { get; set; } = [];
    public ICollection<ComboComponent> ComboComponents { get; set; } = [];
}

/// <summary>A component line of a composed combo product.</summary>
public class ComboComponent : TenantEntity
{
    /// <summary>
    /// The combo this line belongs to; the component may narrow to one variant.
    /// </summary>
    public Guid ComboProductId { get; set; }
    public Product ComboProduct { get; set; } = null!;
    public Guid ComponentProductId { get; set; }
    public Guid? ComponentVariantId { get; set; }
    /// <summary>
    /// Units of the component per combo, defaulting to one.
    /// </summary>
    public decimal Qty { get; set; } = 1m;
}
