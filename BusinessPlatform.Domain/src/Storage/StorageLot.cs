using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Storage;

/// <summary>
/// A cold-storage lot: a customer's bags received for a season, kept in a
/// chamber/floor/rack and released in parts, each release billing its rent.
/// </summary>
public class StorageLot : TenantEntity
{
    public Guid? BranchId { get; set; }
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    public string? Season { get; set; }
    public string? Commodity { get; set; }
    public DateOnly ReceivedOn { get; set; }
    public int BagsIn { get; set; }
    public int BagsOut { get; set; }
    /// <summary>Bags still in store (not a column).</summary>
    public int BagsBalance => BagsIn - BagsOut;
    public decimal RatePerBag { get; set; }
    public string? Chamber { get; set; }
    public string? Floor { get; set; }
    public string? Rack { get; set; }
    public string? Note { get; set; }
    public StorageLotStatus Status { get; set; } = StorageLotStatus.Open;
    /// <summary>Client-generated idempotency key.</summary>
    public Guid? ClientRef { get; set; }
}

/// <summary>Bags taken out of a lot; the rent is billed on <see cref="SalesInvoiceId"/>.</summary>
public class StorageRelease : TenantEntity
{
    public Guid StorageLotId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid PartyId { get; set; }
    public DateOnly Date { get; set; }
    public int Bags { get; set; }
    public decimal RatePerBag { get; set; }
    public decimal Rent { get; set; }
    public Guid? SalesInvoiceId { get; set; }
    public DocumentStatus Status { get; set; } = DocumentStatus.Confirmed;
    /// <summary>Released while the customer's advance was still open (an override).</summary>
    public bool ReleasedWithAdvanceOpen { get; set; }
    public string? Note { get; set; }
    public Guid? ClientRef { get; set; }
}
