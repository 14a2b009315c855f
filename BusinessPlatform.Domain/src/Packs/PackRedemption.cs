using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Packs;

/// <summary>
/// One draw-down or expiry release against a pack — the audit trail
/// behind the remaining balance, and the handle a return cancel uses
/// to put the redeemed part back in the customer's pack.
/// </summary>
public class PackRedemption : TenantEntity
{
    public Guid CustomerPackId { get; set; }

    /// <summary>The redeeming sale's line; zero ids for an expiry release.</summary>
    public Guid SalesInvoiceId { get; set; }
    public Guid SalesInvoiceLineId { get; set; }

    public int Sessions { get; set; }
    public decimal Value { get; set; }
    public DateOnly Date { get; set; }

    /// <summary>Set when the redeeming invoice was cancelled (pack restored).</summary>
    public bool Reversed { get; set; }
}
