using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Tenancy;

/// <summary>A tenant — one real-world business/shop. Denormalised onto every TenantEntity for RLS.</summary>
public class Business : AuditableEntity, ISoftDelete
{
    public string Name { get; set; } = null!;
    /// <summary>The taxpayer's registered name as it appears on VAT/NBR-e-Return filings. Optional.</summary>
    public string? LegalName { get; set; }
    public BusinessType Type { get; set; }
    /// <summary>What modules this business may use (offline, e-commerce, accounting, reports).</summary>
    public BusinessCapabilities Capabilities { get; set; }
    /// <summary>
    /// Defaults to Bangladesh: BDT currency, a 15% VAT rate, a July fiscal start and the Asia/Dhaka
    /// zone. A business elsewhere must override all of them together.
    /// </summary>
    public string CurrencyCode { get; set; } = "BDT";
    /// <summary>Standard VAT rate (%), per BD VAT Act 2012.</summary>
    public decimal DefaultTaxRate { get; set; } = 15m;
    /// <summary>
    /// The default way tax is computed on this business's documents. A document can carry its own
    /// value.
    /// </summary>
    public TaxComputation DefaultTaxComputation { get; set; }
    /// <summary>1 = January start (e.g. UK); 7 = July (BD). Drives VAT and reporting periods.</summary>
    public int FiscalYearStartMonth { get; set; } = 7;
    /// <summary>Financial data on or before this date is closed and not editable. Null = open.</summary>
    public DateOnly? BooksLockedUpTo { get; set; }
    public string? TaxRegistrationNo { get; set; }
    public string CountryCode { get; set; } = "BD";
    /// <summary>IANA time zone (e.g. Asia/Dhaka).</summary>
    public string TimeZoneId { get; set; } = "Asia/Dhaka";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? AddressLine { get; set; }
    /// <summary>BD administrative hierarchy (district → thana → area). Free text, not enum-constrained.</summary>
    public string? City { get; set; }
    public string? District { get; set; }
    public string? Thana { get; set; }
    public string? Area { get; set; }
    /// <summary>Logo shown on invoice PDFs.</summary>
    public string? LogoUrl { get; set; }
    /// <summary>Signature image printed under the invoice's prepared-by line.</summary>
    public string? SignatureUrl { get; set; }
    /// <summary>Slug for the storefront/QR tracking URLs. Unique.</summary>
    public string? PublicSlug { get; set; }
    /// <summary>
    /// Bumped whenever the data layout is rebuilt (re-seed, migration backfill). A replica whose
    /// stored epoch differs from the cloud must reset and re-pull rather than trust its cursor.
    /// </summary>
    public int ReplicaEpoch { get; set; }
    /// <summary>
    /// Deactivating is separate from soft deletion. IsDeleted together with DeletedAtUtc marks a
    /// removed tenant.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>The Aegis user who owns this business (and may manage its members).</summary>
    public Guid OwnerUserId { get; set; }
    /// <summary>
    /// Members and settings belong to this tenant and carry its BusinessId.
    /// </summary>
    public ICollection<BusinessMember> Members { get; set; } = new List<BusinessMember>();
    public ICollection<BusinessSetting> Settings { get; set; } = new List<BusinessSetting>();

    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAtUtc { get; set; }
}
