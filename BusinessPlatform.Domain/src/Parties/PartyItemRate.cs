using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Parties;

/// <summary>
/// Negotiated per-customer sell rate, between the picker's explicit rate and the
/// product's published rates. Variant-null = the product's whole price; unique per
/// (party, product, variant) live rows.
/// </summary>
public class PartyItemRate : TenantEntity
{
    public Guid PartyId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    /// <summary>
    /// This rate overrides the product's list rates for this customer. An explicit rate typed at
    /// the picker still wins.
    /// </summary>
    public decimal Rate { get; set; }
}
