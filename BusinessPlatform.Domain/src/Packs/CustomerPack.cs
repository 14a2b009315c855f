using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Packs;

/// <summary>
/// A customer-owned prepaid bundle: "20 sessions of this service" or
/// "Tk 10,000 worth". Sold once, drawn down on later invoices.
/// </summary>
public class CustomerPack : TenantEntity
{
    public Guid PartyId { get; set; }
    public Guid PackProductId { get; set; }
    public string Name { get; set; } = null!;

    /// <summary>The sale that opened this pack (its line item holds the price).</summary>
    public Guid SalesInvoiceId { get; set; }
    public Guid SalesInvoiceLineId { get; set; }

    /// <summary>Restrict redemptions to one service product; null = any line.</summary>
    public Guid? CoversProductId { get; set; }

    /// <summary>
    /// A session pack uses SessionsTotal and a value pack uses ValueTotal. The other pair stays
    /// zero.
    /// </summary>
    public int SessionsTotal { get; set; }
    public int SessionsUsed { get; set; }
    public decimal ValueTotal { get; set; }
    public decimal ValueReleased { get; set; }
    public decimal ValueExpired { get; set; }

    public DateOnly SoldOn { get; set; }
    public DateOnly? ExpiresOn { get; set; }
    public PackStatus Status { get; set; }

    public int SessionsLeft => SessionsTotal - SessionsUsed;
    /// <summary>
    /// ValueLeft is what can still be redeemed. For example, 10,000 total with 3,500 released and
    /// 1,000 expired leaves 5,500.
    /// </summary>
    public decimal ValueLeft => ValueTotal - ValueReleased - ValueExpired;
}
